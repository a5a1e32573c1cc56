// Part of the SQL Server stand-in (see Program.cs): runs T-SQL on SQLite.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Runs the statements of one request on the session's SQLite connection and writes their
    /// results. The T-SQL the library sends is turned into SQLite where the two differ; the
    /// server-level statements are carried out here.
    /// </summary>
    public class Engine
    {
        static readonly RegexOptions s_Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        static readonly Regex s_NoOp = new Regex(@"^set\s", s_Options);
        static readonly Regex s_CreateDatabase = new Regex(@"^create\s+database\s+\[?(?<name>[^\]\s;]+)\]?$", s_Options);

        Session m_Session;
        TdsWriter m_Writer;
        int m_DoneToken;

        public Engine(Session session, TdsWriter writer, bool inProcedure)
        {
            m_Session = session;
            m_Writer = writer;
            m_DoneToken = inProcedure ? 0xFF : 0xFD;
        }

        /// <summary>Runs each statement in turn; the first failure is sent as an error and ends the request.</summary>
        public bool Execute(string sql, Dictionary<string, object> parameters)
        {
            foreach (string statement in Split(sql))
            {
                try
                {
                    Statement(statement, parameters);
                }
                catch (Exception ex)
                {
                    Fail(ex.Message);
                    return false;
                }
            }
            return true;
        }

        /// <summary>A stored procedure called by name.</summary>
        public bool CallProcedure(string name, Dictionary<string, object> parameters)
        {
            Fail("Could not find stored procedure '" + name + "'.");
            return false;
        }

        void Fail(string message)
        {
            m_Writer.Error(50000, 16, Regex.Replace(message, @"^SQLite error\s*", string.Empty).Replace('\n', ' '));
            m_Writer.Done(m_DoneToken, TdsWriter.DoneError | TdsWriter.DoneMore, 0, 0);
        }

        void Done(long count, bool counted, bool select)
        {
            m_Writer.Done(m_DoneToken, (ushort)(TdsWriter.DoneMore | (counted ? TdsWriter.DoneCount : 0)), select ? TdsWriter.CommandSelect : (ushort)0, count);
        }

        void Statement(string statement, Dictionary<string, object> parameters)
        {
            Match match;
            if (s_NoOp.IsMatch(statement))
            {
                Done(0, false, false);
            }
            else if ((match = s_CreateDatabase.Match(statement)).Success)
            {
                m_Session.Server.CreateDatabase(match.Groups["name"].Value);
                Done(0, false, false);
            }
            else
            {
                Query(Translate(statement), parameters);
            }
        }

        /// <summary>Turns the T-SQL forms the library uses into SQLite.</summary>
        public static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"@@identity", "last_insert_rowid()", s_Options);
            sql = Regex.Replace(sql, @"\bgetdate\s*\(\s*\)", "strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')", s_Options);
            sql = Regex.Replace(sql, @"\bdb_name\s*\(\s*(\w+)\s*\)", "(SELECT name FROM master.sysdatabases WHERE dbid = $1)", s_Options);
            sql = Regex.Replace(sql, @"(\[dbo\]|\bdbo)\s*\.\s*", string.Empty, s_Options);
            sql = Regex.Replace(sql, @"\b(big)?int\s+identity\s*\(\s*\d+\s*,\s*\d+\s*\)(\s+not\s+null)?(\s+primary\s+key)?", "INTEGER PRIMARY KEY AUTOINCREMENT", s_Options);
            sql = Regex.Replace(sql, @"\(\s*max\s*\)", string.Empty, s_Options);
            return sql;
        }

        void Query(string sql, Dictionary<string, object> parameters)
        {
            using (SqliteCommand command = m_Session.Connection.CreateCommand())
            {
                command.CommandText = sql;
                foreach (KeyValuePair<string, object> parameter in parameters)
                {
                    if (sql.IndexOf(parameter.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        object value = parameter.Value is decimal ? Convert.ToDouble(parameter.Value) : parameter.Value;
                        command.Parameters.AddWithValue(parameter.Key, value ?? DBNull.Value);
                    }
                }
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (reader.FieldCount == 0)
                    {
                        bool counted = Regex.IsMatch(sql, @"^\s*(insert|update|delete)\b", s_Options);
                        Done(counted ? reader.RecordsAffected : 0, counted, false);
                        return;
                    }
                    List<object[]> rows = new List<object[]>();
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                    List<string> names = new List<string>();
                    List<ColumnKind> kinds = new List<ColumnKind>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        names.Add(reader.GetName(i));
                        kinds.Add(Kind(reader.GetDataTypeName(i), rows, i));
                    }
                    WriteResult(names, kinds, rows);
                }
            }
        }

        /// <summary>Sends one result set and its DONE.</summary>
        public void WriteResult(List<string> names, List<ColumnKind> kinds, List<object[]> rows)
        {
            m_Writer.ColumnMetadata(names, kinds);
            foreach (object[] row in rows)
            {
                m_Writer.Row(kinds, row);
            }
            Done(rows.Count, true, true);
        }

        /// <summary>The column's type from its declared type, or else from its values.</summary>
        static ColumnKind Kind(string declared, List<object[]> rows, int column)
        {
            string type = (declared ?? string.Empty).ToLowerInvariant();
            if (type.Contains("bigint")) return ColumnKind.BigInt;
            if (type.Contains("int")) return ColumnKind.Int;
            if (type == "bit" || type == "boolean") return ColumnKind.Bit;
            if (type.Contains("char") || type.Contains("text") || type.Contains("clob")) return ColumnKind.NVarChar;
            if (type.Contains("date") || type.Contains("time")) return ColumnKind.DateTime;
            if (type.Contains("float") || type.Contains("real") || type.Contains("double") || type.Contains("decimal") || type.Contains("numeric") || type.Contains("money")) return ColumnKind.Float;
            if (type.Contains("blob") || type.Contains("binary")) return ColumnKind.VarBinary;

            ColumnKind kind = ColumnKind.Int;
            foreach (object[] row in rows)
            {
                object value = row[column];
                if (value is long)
                {
                    long number = (long)value;
                    if ((number < int.MinValue || number > int.MaxValue) && kind == ColumnKind.Int) kind = ColumnKind.BigInt;
                }
                else if (value is int || value is DBNull) { }
                else if (value is double || value is decimal) kind = ColumnKind.Float;
                else if (value is byte[]) return ColumnKind.VarBinary;
                else if (value is DateTime) return ColumnKind.DateTime;
                else if (value is bool) return ColumnKind.Bit;
                else return ColumnKind.NVarChar;
            }
            return kind;
        }

        /// <summary>Splits a batch on semicolons outside quotes, brackets and comments; blank statements are dropped.</summary>
        public static List<string> Split(string sql)
        {
            List<string> statements = new List<string>();
            StringBuilder current = new StringBuilder();
            char quote = '\0';
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (quote != '\0')
                {
                    if (c == quote) quote = '\0';
                }
                else if (c == '\'' || c == '"') quote = c;
                else if (c == '[') quote = ']';
                else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    while (i < sql.Length && sql[i] != '\n') i++;
                    continue;
                }
                else if (c == ';')
                {
                    Add(statements, current);
                    continue;
                }
                current.Append(c);
            }
            Add(statements, current);
            return statements;
        }

        static void Add(List<string> statements, StringBuilder current)
        {
            string statement = current.ToString().Trim();
            if (statement.Length > 0)
            {
                statements.Add(statement);
            }
            current.Length = 0;
        }
    }
}

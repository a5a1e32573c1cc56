// Part of the SQL Server stand-in (see Program.cs): runs T-SQL on SQLite.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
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
        /// <summary>
        /// Only a bare name is matched, so a CREATE DATABASE with ON, LOG ON or COLLATE clauses
        /// falls through to SQLite, which rejects it, whereas SQL Server accepts those clauses.
        /// </summary>
        static readonly Regex s_CreateDatabase = new Regex(@"^create\s+database\s+\[?(?<name>[^\]\s;]+)\]?$", s_Options);
        /// <summary>A parameter, a quoted string, a bracketed name or a plain word.</summary>
        const string Value = @"(@\w+|'(?:[^']|'')*'|\[(?:[^\]]|\]\])*\]|\w+)";
        static readonly Regex s_Kill = new Regex(@"^kill\s+(?<spid>\d+)$", s_Options);
        static readonly Regex s_DbOption = new Regex(@"^exec(ute)?\s+sp_dboption\s+(?<db>" + Value + @")\s*,\s*'offline'\s*,\s*'(?<value>true|false)'$", s_Options);
        static readonly Regex s_Detach = new Regex(@"^exec(ute)?\s+sp_detach_db\s+(@dbname\s*=\s*)?(?<db>" + Value + ")$", s_Options);
        static readonly Regex s_Backup = new Regex(@"^backup\s+database\s+(?<db>" + Value + @")\s+to\s+disk\s*=\s*(?<file>" + Value + @")\s+with\s+init(\s*,\s*mediapassword\s*=\s*(?<password>" + Value + "))?$", s_Options);
        static readonly Regex s_Restore = new Regex(@"^restore\s+database\s+(?<db>" + Value + @")\s+from\s+disk\s*=\s*(?<file>" + Value + @")\s+with\s+replace(\s*,\s*mediapassword\s*=\s*(?<password>" + Value + "))?$", s_Options);
        static readonly Regex s_CreateUser = new Regex(@"^create\s+user\s+(?<user>" + Value + @")\s+for\s+login\s+(?<login>" + Value + ")$", s_Options);
        static readonly Regex s_DropUser = new Regex(@"^drop\s+user\s+(?<user>" + Value + ")$", s_Options);
        const string BackupMagic = "VALROVIO SQL SERVER STAND-IN BACKUP";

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

        /// <summary>A stored procedure called by name: sp_addrolemember.</summary>
        public bool CallProcedure(string name, Dictionary<string, object> parameters)
        {
            try
            {
                if (!name.Equals("sp_addrolemember", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
                }
                string member = Resolve("@membername", parameters);
                string role = Resolve("@rolename", parameters);
                if (!UserExists(member))
                {
                    throw new InvalidOperationException("User or role '" + member + "' does not exist in this database.");
                }
                // The role is never looked up, so any role name is recorded, whereas SQL Server's
                // sp_addrolemember fails when the role does not exist in the database.
                Server.Run(m_Session.Connection, "INSERT INTO sysrolemembers (role, member) SELECT @role, @member WHERE NOT EXISTS "
                    + "(SELECT 1 FROM sysrolemembers WHERE role = @role AND member = @member)", Server.Values("@role", role, "@member", member));
                Done(0, false, false);
                return true;
            }
            catch (Exception ex)
            {
                Fail(ex.Message);
                return false;
            }
        }

        /// <summary>The text of a parameter, a quoted string or a bracketed name.</summary>
        static string Resolve(string token, Dictionary<string, object> parameters)
        {
            if (token.StartsWith("@"))
            {
                object value;
                if (!parameters.TryGetValue(token, out value))
                {
                    throw new InvalidOperationException("Must declare the scalar variable \"" + token + "\".");
                }
                return Convert.ToString(value);
            }
            if (token.StartsWith("'"))
            {
                return token.Substring(1, token.Length - 2).Replace("''", "'");
            }
            if (token.StartsWith("["))
            {
                return token.Substring(1, token.Length - 2).Replace("]]", "]");
            }
            return token;
        }

        DatabaseInfo FindDatabase(string token, Dictionary<string, object> parameters)
        {
            string name = Resolve(token, parameters);
            DatabaseInfo database = m_Session.Server.FindDatabase(name);
            if (database == null)
            {
                throw new InvalidOperationException("Database '" + name + "' does not exist.");
            }
            return database;
        }

        /// <summary>Users and role members are kept in tables of the session's database.</summary>
        bool UserExists(string user)
        {
            Server.Run(m_Session.Connection, "CREATE TABLE IF NOT EXISTS sysusers (name nvarchar, login nvarchar)", null);
            Server.Run(m_Session.Connection, "CREATE TABLE IF NOT EXISTS sysrolemembers (role nvarchar, member nvarchar)", null);
            using (SqliteCommand command = m_Session.Connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(*) FROM sysusers WHERE name = @name COLLATE NOCASE";
                command.Parameters.AddWithValue("@name", user);
                return Convert.ToInt32(command.ExecuteScalar()) > 0;
            }
        }

        static string PasswordHash(string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                return string.Empty;
            }
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password)));
            }
        }

        /// <summary>A backup file: a line that marks it, a line with the media password's hash, then the database file.</summary>
        void Backup(DatabaseInfo database, string file, string password)
        {
            // This layout belongs to this program, not to SQL Server's backup format: a .bak file
            // made by SQL Server will not restore here, and this file will not restore on SQL
            // Server.
            byte[] header = Encoding.UTF8.GetBytes(BackupMagic + "\n" + PasswordHash(password) + "\n");
            using (FileStream source = new FileStream(database.FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (FileStream target = new FileStream(file, FileMode.Create, FileAccess.Write))
            {
                target.Write(header, 0, header.Length);
                source.CopyTo(target);
            }
        }

        void Restore(string name, string file, string password)
        {
            if (!File.Exists(file))
            {
                throw new InvalidOperationException("Cannot open backup device '" + file + "'. Operating system error 2(The system cannot find the file specified.).");
            }
            byte[] data = File.ReadAllBytes(file);
            int first = Array.IndexOf(data, (byte)'\n');
            int second = first < 0 ? -1 : Array.IndexOf(data, (byte)'\n', first + 1);
            if (second < 0 || Encoding.UTF8.GetString(data, 0, first) != BackupMagic)
            {
                throw new InvalidOperationException("The media family on device '" + file + "' is incorrectly formed.");
            }
            string stored = Encoding.UTF8.GetString(data, first + 1, second - first - 1);
            if (stored.Length > 0 && stored != PasswordHash(password))
            {
                throw new InvalidOperationException("The media family on device '" + file + "' was created using a password; the password given is wrong or missing.");
            }
            byte[] database = new byte[data.Length - second - 1];
            Array.Copy(data, second + 1, database, 0, database.Length);
            m_Session.Server.Restore(name, database, m_Session.Spid);
        }

        void Fail(string message)
        {
            // Every failure goes out as error 50000 at severity 16 with the exception's text, so
            // callers cannot tell errors apart by number as they can with SQL Server, which sends
            // each error under its own number.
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
            else if ((match = s_Kill.Match(statement)).Success)
            {
                m_Session.Server.Kill(int.Parse(match.Groups["spid"].Value), m_Session.Spid);
                Done(0, false, false);
            }
            else if ((match = s_DbOption.Match(statement)).Success)
            {
                m_Session.Server.SetOffline(FindDatabase(match.Groups["db"].Value, parameters), match.Groups["value"].Value.Equals("true", StringComparison.OrdinalIgnoreCase));
                Done(0, false, false);
            }
            else if ((match = s_Detach.Match(statement)).Success)
            {
                m_Session.Server.Detach(FindDatabase(match.Groups["db"].Value, parameters), m_Session.Spid);
                Done(0, false, false);
            }
            else if ((match = s_Backup.Match(statement)).Success)
            {
                Backup(FindDatabase(match.Groups["db"].Value, parameters), Resolve(match.Groups["file"].Value, parameters),
                    match.Groups["password"].Success ? Resolve(match.Groups["password"].Value, parameters) : null);
                Done(0, false, false);
            }
            else if ((match = s_Restore.Match(statement)).Success)
            {
                Restore(Resolve(match.Groups["db"].Value, parameters), Resolve(match.Groups["file"].Value, parameters),
                    match.Groups["password"].Success ? Resolve(match.Groups["password"].Value, parameters) : null);
                Done(0, false, false);
            }
            else if ((match = s_CreateUser.Match(statement)).Success)
            {
                string user = Resolve(match.Groups["user"].Value, parameters);
                if (UserExists(user))
                {
                    throw new InvalidOperationException("User, group, or role '" + user + "' already exists in the current database.");
                }
                // The login is stored as given and never checked, unlike SQL Server, where CREATE
                // USER ... FOR LOGIN fails when no such login exists.
                Server.Run(m_Session.Connection, "INSERT INTO sysusers (name, login) VALUES (@name, @login)", Server.Values("@name", user, "@login", Resolve(match.Groups["login"].Value, parameters)));
                Done(0, false, false);
            }
            else if ((match = s_DropUser.Match(statement)).Success)
            {
                string user = Resolve(match.Groups["user"].Value, parameters);
                if (!UserExists(user))
                {
                    throw new InvalidOperationException("Cannot drop the user '" + user + "', because it does not exist or you do not have permission.");
                }
                Server.Run(m_Session.Connection, "DELETE FROM sysusers WHERE name = @name COLLATE NOCASE", Server.Values("@name", user));
                Server.Run(m_Session.Connection, "DELETE FROM sysrolemembers WHERE member = @name COLLATE NOCASE", Server.Values("@name", user));
                Done(0, false, false);
            }
            else
            {
                Query(Translate(statement), parameters);
            }
        }

        /// <summary>
        /// Turns the T-SQL forms the library uses into SQLite. @@IDENTITY is the session's last
        /// inserted rowid in any table, triggers included; SCOPE_IDENTITY() is SQLite's own
        /// last_insert_rowid(), which leaves out the rows that triggers insert.
        /// </summary>
        public string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"@@identity", m_Session.LastIdentity.HasValue ? m_Session.LastIdentity.ToString() : "NULL", s_Options);
            sql = Regex.Replace(sql, @"\bscope_identity\s*\(\s*\)", "last_insert_rowid()", s_Options);
            sql = Regex.Replace(sql, @"@@spid\b", m_Session.Spid.ToString(), s_Options);
            sql = Regex.Replace(sql, @"^create\s+trigger\s+(?<name>\S+)\s+on\s+(?<table>\S+)\s+(after|for)\s+(?<event>insert|update|delete)\s+as\s+(?<body>.+)$",
                "CREATE TRIGGER ${name} AFTER ${event} ON ${table} FOR EACH ROW BEGIN ${body}; END", s_Options);
            // GETDATE() becomes local time as text to the millisecond, not a datetime value as in
            // SQL Server.
            sql = Regex.Replace(sql, @"\bgetdate\s*\(\s*\)", "strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')", s_Options);
            sql = Regex.Replace(sql, @"\bdb_name\s*\(\s*(\w+)\s*\)", "(SELECT named_name FROM master.sysdatabasenames WHERE named_dbid = $1)", s_Options);
            sql = Regex.Replace(sql, @"(\[dbo\]|\bdbo)\s*\.\s*", string.Empty, s_Options);
            // Seed and increment are dropped: IDENTITY(100, 5) in SQL Server numbers rows 100,
            // 105, 110, while the AUTOINCREMENT column here gives 1, 2, 3.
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
                        // Decimal values are passed as double, so a value such as 0.1 is stored
                        // inexactly, whereas SQL Server keeps a decimal exact.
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
            // Decimal, numeric and money columns come back as float, not as the exact decimal
            // types SQL Server would send.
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

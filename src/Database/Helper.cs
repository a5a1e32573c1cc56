/*
 * Shared SQL Server data-access helpers. Helper attaches parameter arrays to commands and builds
 * connection strings. Its nested Lookup class reads counts, single values, DataSets and DataTables
 * from statements assembled as SELECT column FROM table where filter. Execute runs UPDATE, INSERT
 * and free-form commands and returns affected-row counts or a new identity. Static members open a
 * connection per call and close and dispose it in finally, while a Lookup instance keeps one
 * connection and opens and closes it around each call. Column, table and filter text go into the
 * SQL verbatim; only values held in SqlParameters travel separately.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;


namespace Valrovio.Framework.Database
{
    public class Helper
    {

        #region "Helper"
        /// <summary>
        /// Appends each non-null parameter to the command and skips null entries. A null array
        /// attaches nothing, but a null command throws ArgumentNullException.
        /// </summary>
        public static void AttachParameters(SqlCommand command, SqlParameter[] commandParameters)
        {

            if (command == null)
                throw new ArgumentNullException("command");
            if (commandParameters != null)
            {
                foreach (SqlParameter p in commandParameters)
                {
                    if (p != null)
                    {
                        // Check for derived output value with no value assigned
                        if ((p.Direction == ParameterDirection.InputOutput || p.Direction == ParameterDirection.Input)
                            && (p.Value == null))
                        {
                            // Input and InputOutput parameters left with a null Value are sent as
                            // DBNull, so SQL receives NULL instead of seeing the parameter as not
                            // supplied. Output and ReturnValue parameters are left as they are.
                            p.Value = DBNull.Value;
                        }
                        // A SqlParameter can belong to only one command's collection, so the same
                        // parameter objects cannot be attached to a second command.
                        command.Parameters.Add(p);
                    }
                }
            }
        }
        #endregion

        #region "Helpers Sql Conn String "
        /// <summary>
        /// Uses the fixed DBMSSOCN network library, no certificate trust override, encryption on
        /// and pooling on.
        /// </summary>
        public static string SqlConnectionString(string ServerName, string Port, int Timeout, string InstanceName, string Database, string User, string Password)
        {
            return SqlConnectionString(ServerName, Port, Timeout, InstanceName, Database, User, Password, "DBMSSOCN", false, true);

        }

        public static string SqlConnectionString(string ServerName, string Port, int Timeout, string InstanceName, string Database, string User, string Password, string NetworkLibrary, bool TrustServerCertificate, bool Encrypt)
        {
            // Forwards with pooling enabled.
            return SqlConnectionString(ServerName, Port, Timeout, InstanceName, Database, User, Password, NetworkLibrary, TrustServerCertificate, Encrypt, true);

        }
        public static string SqlConnectionString(string ServerName, string Port, int Timeout, string InstanceName, string Database, string User, string Password, bool Encrypt , bool Pooling)
        {
            // Keeps the same fixed network library and TrustServerCertificate false, but takes
            // encryption and pooling from the caller.
            return SqlConnectionString(ServerName, Port, Timeout, InstanceName, Database, User, Password, "DBMSSOCN", false, Encrypt, Pooling);

        }
        public static string SqlConnectionString(string ServerName, string Port, int Timeout, string InstanceName, string Database, string User, string Password, string NetworkLibrary, bool TrustServerCertificate, bool Encrypt, bool Pooling)
        {
            // The data source is built as Server\Instance,Port. For example, ServerName db1,
            // InstanceName SQLEXPRESS and Port 1433 give db1\SQLEXPRESS,1433. Port null, empty or
            // 0 together with an empty instance give just db1.
            string instance = "\\" + InstanceName;

            string port = "," + Port;

            // A port of 0 is treated like no port and leaves the port out of the data source.
            if (String.IsNullOrEmpty(Port) || Port == "0")
                port = "";

            if (String.IsNullOrEmpty(InstanceName))
                instance = "";

            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.Encrypt = Encrypt;
            builder.NetworkLibrary = NetworkLibrary;
            builder.TrustServerCertificate = TrustServerCertificate;
            builder.Pooling = Pooling;
            // Timeout is the connect timeout in seconds, not a command timeout.
            builder.ConnectTimeout = Timeout;
            // Uses SQL authentication only, so User and Password are always written into the
            // string.
            builder.IntegratedSecurity = false;
            builder.DataSource = ServerName + instance + port;
            builder.InitialCatalog = Database;
            builder.UserID = User;
            builder.Password = Password;
            

            // The builder quotes or escapes values as needed, so a password that contains a
            // semicolon stays one value.
            return builder.ToString();

        }

        /// <summary>
        /// Builds the string by hand, unlike SqlConnectionString. Values are inserted as-is, so
        /// they must not contain semicolons, and no port or timeout can be set. An empty or null
        /// InstanceName leaves ServerName alone as the server. Backup and restore call this with
        /// master as the database.
        /// </summary>
        public static string ConnectionString(string ServerName, string InstanceName, string Database, string User, string Password)
        {

            if (!String.IsNullOrEmpty(InstanceName))
                InstanceName = "\\" + InstanceName;

            return "SERVER=" + ServerName + InstanceName + ";Network Library=DBMSSOCN;DATABASE=" + Database + ";User ID=" + User + ";Pwd=" + Password;
        }

        #endregion

        #region "Helpers for Lookups and filters"
        /// <summary>
        /// Static overloads take a connection string on each call. Instance overloads reuse the
        /// connection built in the constructor, opening it at the start of each call and closing it
        /// at the end. Overlapping calls on one instance would find the connection already open,
        /// and Open would throw.
        /// </summary>
        public class Lookup
        {

            /// <summary>
            /// Created unopened in the constructor. Each instance method opens and closes it, and
            /// the finalizer closes and disposes it.
            /// </summary>
            private SqlConnection m_Conn;


            public Lookup(string Connection)
            {
                m_Conn = new SqlConnection(Connection);

            }
            ~Lookup()
            {
                m_Conn.Close();
                m_Conn.Dispose();

            }

            /// <summary>
            /// Takes a table name and filter, returns the count.
            /// </summary>
            public static int DCount(string Table, string Filter , string Connection)
            {

                SqlConnection cn = new SqlConnection(Connection);

                // Filter is required, because an empty Filter leaves a dangling where and the
                // statement fails. For example, Table Orders with Filter Status = 1 gives SELECT
                // COUNT(*) as cnt FROM Orders where Status = 1.
                string SQL = "SELECT COUNT(*) as cnt FROM " + Table + " where " + Filter;
                SqlCommand oCmd = new SqlCommand(SQL, cn);

                SqlDataReader dr;
                try
                {
                    cn.Open();

                    dr = oCmd.ExecuteReader();
                    if (dr.Read())
                    {
                        // COUNT(*) comes back as a SQL int, which unboxes directly to int. Without
                        // a GROUP BY in Filter the aggregate yields exactly one row, so the final
                        // return 0 is reached only in other cases.
                        int cnt = (int)dr["cnt"];
                        dr.Close();
                        return cnt;
                    }

                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    cn.Close();
                    cn.Dispose();
                }
                return 0;
            }

            public int DCount(string Table, string Filter)
            {

                string SQL = "SELECT COUNT(*) as cnt FROM " + Table + " where " + Filter;
                // Uses the instance connection. Unlike the static overload, the finally only
                // closes it, so the object stays usable for later calls.
                SqlCommand oCmd = new SqlCommand(SQL, m_Conn);

                SqlDataReader dr;
                try
                {
                    m_Conn.Open();

                    dr = oCmd.ExecuteReader();
                    if (dr.Read())
                    {
                        int cnt = (int)dr["cnt"];
                        dr.Close();
                        return cnt;
                    }

                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    m_Conn.Close();
                }
                return 0;
            }

            /// <summary>
            /// Takes a table name and filter, returns the count.
            /// </summary>
            public static int DCountWithParameter(string Table, string Filter, string Connection , params SqlParameter[] parameters)
            {

                SqlConnection cn = new SqlConnection(Connection);

                string SQL = "SELECT COUNT(*) as cnt FROM " + Table + " where " + Filter;
                SqlCommand oCmd = new SqlCommand(SQL, cn);
                // Parameters are attached before executing because the filter refers to them by
                // name, for example Filter CustomerId = @id with a parameter named @id.
                Helper.AttachParameters(oCmd, parameters);
                SqlDataReader dr;
                try
                {
                    cn.Open();

                    dr = oCmd.ExecuteReader();
                    if (dr.Read())
                    {
                        int cnt = (int)dr["cnt"];
                        dr.Close();
                        return cnt;
                    }

                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    cn.Close();
                    cn.Dispose();
                }
                return 0;
            }

            public int DCountWithParameter(string Table, string Filter, params SqlParameter[] parameters)
            {

                string SQL = "SELECT COUNT(*) as cnt FROM " + Table + " where " + Filter;
                SqlCommand oCmd = new SqlCommand(SQL, m_Conn);
                Helper.AttachParameters(oCmd, parameters);
                SqlDataReader dr;
                try
                {
                    m_Conn.Open();

                    dr = oCmd.ExecuteReader();
                    if (dr.Read())
                    {
                        int cnt = (int)dr["cnt"];
                        dr.Close();
                        return cnt;
                    }

                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    m_Conn.Close();
                }
                return 0;
            }
            /// <summary>
            /// Returns the value of Column from the first row and ignores any further rows. A SQL
            /// NULL comes back as DBNull.Value; defaultvalue is returned only when no row matches.
            /// </summary>
            public object DLookup(string Column, string Table, string Filter, object defaultvalue)
            {
                SqlDataReader dr;
                string SQL = "SELECT " + Column + " FROM " + Table + " where " + Filter;
                SqlCommand oCmd = new SqlCommand(SQL, m_Conn);

                try
                {
                    m_Conn.Open();
                    dr = oCmd.ExecuteReader();

                    if (dr.Read())
                    {
                        // The value is read by the name given in Column, so Column must be a
                        // single plain column name. DBNull is passed through, unlike the static
                        // overload below.
                        object vReturn = dr[Column];
                        dr.Close();
                        return vReturn;
                    }

                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    m_Conn.Close();
                }
                return defaultvalue;
            }

            public object DLookupWithParameters(string Column, string Table, string Filter, object defaultvalue, params SqlParameter[] parameters)
            {
                SqlDataReader dr;
                string SQL = "SELECT " + Column + " FROM " + Table + " where " + Filter;
                SqlCommand oCmd = new SqlCommand(SQL, m_Conn);
                Helper.AttachParameters(oCmd, parameters);
                try
                {
                    m_Conn.Open();
                    dr = oCmd.ExecuteReader();

                    if (dr.Read())
                    {
                        object vReturn = dr[Column];
                        dr.Close();
                        return vReturn;
                    }

                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    m_Conn.Close();
                }
                return defaultvalue;
            }

            /// <summary>
            /// Reads the first column by position, so Column may be an expression. A SQL NULL and
            /// an empty result both map to defaultvalue.
            /// </summary>
            public static object DLookup(string Column, string Table, string Filter, string Connection, object defaultvalue)
            {
                SqlConnection cn = new SqlConnection(Connection);
                SqlDataReader dr;
                string SQL = "SELECT " + Column + " FROM " + Table + " where " + Filter;
                SqlCommand oCmd = new SqlCommand(SQL, cn);

                try
                {
                    cn.Open();
                    dr = oCmd.ExecuteReader();

                    if (dr.Read())
                    {
                        object vReturn = dr[0];
                        if (vReturn == DBNull.Value)
                            vReturn = defaultvalue;

                        dr.Close();
                        cn.Close();
                        return vReturn;
                    }

                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    cn.Close();
                    cn.Dispose();
                }
                return defaultvalue;
            }

            /// <summary>
            /// Takes a Column and table and filter, returns the dataset.
            /// </summary>
            public static DataSet DLookup(string Column, string Table, string Filter, string Connection)
            {
                // Returns every matching row in one table of a new DataSet. The connection is
                // opened before Fill, so the adapter leaves it open and this method's finally
                // closes it.
                SqlConnection cn = new SqlConnection(Connection);
                string SQL = "SELECT " + Column + " FROM " + Table + " where " + Filter;
                SqlCommand oCmd = new SqlCommand(SQL, cn);
                DataSet dataSet = new DataSet();
                try
                {
                    cn.Open();
                    SqlDataAdapter sqlDataAdapt = new SqlDataAdapter();
                    sqlDataAdapt.SelectCommand = oCmd;
                    sqlDataAdapt.Fill(dataSet);
                    return dataSet;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    cn.Close();
                    cn.Dispose();
                }

            }

            public static DataSet DLookupWithParameters(string Column, string Table, string Filter, string Connection , params SqlParameter[] parameters)
            {
                SqlConnection cn = new SqlConnection(Connection);
                string SQL = "SELECT " + Column + " FROM " + Table + " where " + Filter;
                SqlCommand oCmd = new SqlCommand(SQL, cn);
                Helper.AttachParameters(oCmd, parameters);
                DataSet dataSet = new DataSet();
                try
                {
                    cn.Open();
                    SqlDataAdapter sqlDataAdapt = new SqlDataAdapter();
                    sqlDataAdapt.SelectCommand = oCmd;
                    sqlDataAdapt.Fill(dataSet);
                    return dataSet;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    cn.Close();
                    cn.Dispose();
                }

            }

            /// <summary>
            /// Fills a single DataTable. If the statement returns several result sets, only the
            /// first is loaded.
            /// </summary>
            public static DataTable DLookupDataTable(string Column, string Table, string Filter, string Connection)
            {
                SqlConnection cn = new SqlConnection(Connection);
                string SQL = "SELECT " + Column + " FROM " + Table + " where " + Filter;
                SqlCommand oCmd = new SqlCommand(SQL, cn);
                DataTable dataTable = new DataTable();
                try
                {
                    cn.Open();
                    SqlDataAdapter sqlDataAdapt = new SqlDataAdapter();
                    sqlDataAdapt.SelectCommand = oCmd;
                    sqlDataAdapt.Fill(dataTable);
                    return dataTable;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    cn.Close();
                    cn.Dispose();
                }
            }

            /// <summary>
            /// Runs the caller's full SQL text as given, with no parameters, and returns the rows
            /// of its first result set.
            /// </summary>
            public static DataTable DLookupDataTableWithCommand(string cmd, string Connection)
            {
                SqlConnection cn = new SqlConnection(Connection);
                SqlCommand oCmd = new SqlCommand(cmd, cn);
                DataTable dataTable = new DataTable();
                try
                {
                    cn.Open();
                    SqlDataAdapter sqlDataAdapt = new SqlDataAdapter();
                    sqlDataAdapt.SelectCommand = oCmd;
                    sqlDataAdapt.Fill(dataTable);
                    return dataTable;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    cn.Close();
                    cn.Dispose();
                }
            }

            public static DataTable DLookupDataTableWithParameters(string Column, string Table, string Filter, string Connection, params SqlParameter[] parameters)
            {
                SqlConnection cn = new SqlConnection(Connection);
                string SQL = "SELECT " + Column + " FROM " + Table + " where " + Filter;
                SqlCommand oCmd = new SqlCommand(SQL, cn);
                Helper.AttachParameters(oCmd, parameters);
                DataTable dataTable = new DataTable();
                try
                {
                    cn.Open();
                    SqlDataAdapter sqlDataAdapt = new SqlDataAdapter();
                    sqlDataAdapt.SelectCommand = oCmd;
                    sqlDataAdapt.Fill(dataTable);
                    return dataTable;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    cn.Close();
                    cn.Dispose();
                }
            }

            /// <summary>
            /// Builds the command but does not open or execute it. The caller gets a command on a
            /// new, closed connection and must open, use and dispose that connection itself.
            /// </summary>
            public static SqlCommand SqlCommandWithParameters(string column, string table, string filter, string connection, params SqlParameter[] parameters)
            {
                SqlConnection cn = new SqlConnection(connection);
                string SQL = "SELECT " + column + " FROM " + table + " where " + filter;
                SqlCommand oCmd = new SqlCommand(SQL, cn);
                Helper.AttachParameters(oCmd, parameters);

                return oCmd;
            }
        }

        #endregion


    
    }



    /// <summary>
    /// Write-side counterpart to Lookup. Each static method opens its own connection per call and
    /// returns what the command reports.
    /// </summary>
    public class Execute
    {
        /// <summary>
        /// Built from the constructor's string and released only by the finalizer. The static
        /// methods here do not use it.
        /// </summary>
        private SqlConnection m_Conn;
        public Execute(string Connection)
        {
            m_Conn = new SqlConnection(Connection);

        }
        ~Execute()
        {
            m_Conn.Close();
            m_Conn.Dispose();

        }

        /// <summary>
        /// Takes the column, table, value and filter, returns the number of records updated.
        /// </summary>
        public static int UpdateValues(string Column, string Table, string Value, string Filter, string Connection)
        {

            // Sets one column to one value on every row matching Filter and returns
            // ExecuteNonQuery's affected-row count, which is 0 when nothing matches. Column, Table
            // and Filter go into the text as-is; only Value is a parameter. For example, Column
            // Status, Table Orders, Value Closed and Filter Id = 5 give UPDATE Orders SET Status =
            // @value WHERE Id = 5.
            SqlConnection cn = new SqlConnection(Connection);
            int ret = 0;
            try
            {
                cn.Open();
                SqlCommand UpdateCommand = new SqlCommand();
                UpdateCommand.Connection = cn;
                UpdateCommand.CommandType = CommandType.Text;

                UpdateCommand.CommandText = string.Format("UPDATE {0} SET {1} = @value WHERE {2}", Table, Column, Filter);
                // AddWithValue infers the SQL type from the CLR value, so a string here is sent as
                // nvarchar. The object overload below infers the type from whatever the caller
                // passes.
                UpdateCommand.Parameters.AddWithValue("@value", Value);
                ret = UpdateCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }

            finally
            {
                cn.Close();
                cn.Dispose();
            }

            return ret;

        }

        public static int UpdateValues(string Column, string Table, object Value, string Filter, string Connection)
        {

            SqlConnection cn = new SqlConnection(Connection);
            int ret = 0;
            try
            {
                cn.Open();
                SqlCommand UpdateCommand = new SqlCommand();
                UpdateCommand.Connection = cn;
                UpdateCommand.CommandType = CommandType.Text;

                UpdateCommand.CommandText = string.Format("UPDATE {0} SET {1} = @value WHERE {2}", Table, Column, Filter);
                UpdateCommand.Parameters.AddWithValue("@value", Value);
                ret = UpdateCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }

            finally
            {
                cn.Close();
                cn.Dispose();
            }

            return ret;

        }

        public static int InsertValues(string Table, string Connection, params SqlParameter[] parameters)
        {
            SqlConnection cn = new SqlConnection(Connection);
            SqlCommand InsertCommand;

            List<string> sqlNames = new List<string>();
            List<string> sqlValues = new List<string>();
            int ret = 0;

            // Passing null explicitly throws NullReferenceException here, before the connection
            // opens. Zero parameters give INSERT INTO T () VALUES (), which SQL Server rejects.
            foreach (SqlParameter p in parameters)
            {
                sqlNames.Add(p.ParameterName);
                sqlValues.Add("@" + p.ParameterName);
            }
            string fieldNames = string.Join(",", sqlNames.ToArray());
            string fieldValues = string.Join(",", sqlValues.ToArray());

            //  INSERT INTO Test (ColA, ColB, ColC) VALUES(@ColA,@ColB,@ColC)
            InsertCommand = new SqlCommand(String.Format("INSERT INTO {0} ({1}) VALUES ({2})", Table, fieldNames, fieldValues), cn);
            Helper.AttachParameters(InsertCommand, parameters);

            try
            {
                cn.Open();

                ret = InsertCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }

            finally
            {
                cn.Close();
                cn.Dispose();

            }

            return ret;
        }

        /// <summary>
        /// Executes any statement text as given and returns the affected-row count. ExecuteNonQuery
        /// returns -1 for statements that report no rows or when NOCOUNT is on.
        /// </summary>
        public static int RunCommand(string commandstring, string Connection)
        {
            SqlConnection cn = new SqlConnection(Connection);
            SqlCommand Command;
            int ret = 0;

            try
            {
                Command = new SqlCommand(commandstring, cn);
                cn.Open();

                ret = Command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }

            finally
            {
                cn.Close();
                cn.Dispose();

            }

            return ret;
        }

        /// <summary>
        /// Uses the same column mapping as InsertValues but returns the new identity through
        /// ExecuteScalar. SQL Server returns SCOPE_IDENTITY() as a decimal, so callers must convert
        /// it, and it is DBNull when the table has no identity column.
        /// </summary>
        public static object InsertValuesReturnIdentity(string Table, string IdentityColumn, string Connection, params SqlParameter[] parameters)
        {
            SqlConnection cn = new SqlConnection(Connection);
            SqlCommand InsertCommand;

            List<string> sqlNames = new List<string>();
            List<string> sqlValues = new List<string>();

            object ret = null;

            foreach (SqlParameter p in parameters)
            {
                sqlNames.Add(p.ParameterName);
                sqlValues.Add("@" + p.ParameterName);
            }
            string fieldNames = string.Join(",", sqlNames.ToArray());
            string fieldValues = string.Join(",", sqlValues.ToArray());

            //  INSERT INTO Test (ColA, ColB, ColC) VALUES(@ColA,@ColB,@ColC) ; SELECT SCOPE_IDENTITY() AS NewID; 
            try
            {
                // SCOPE_IDENTITY() is read in the same batch, so it returns the identity generated
                // by this INSERT, not one from a trigger or another session.
                InsertCommand = new SqlCommand(String.Format("SET NOCOUNT ON;INSERT INTO {0} ({1}) VALUES ({2}); SELECT SCOPE_IDENTITY() AS NewID;", Table, fieldNames, fieldValues), cn);
                Helper.AttachParameters(InsertCommand, parameters);

                cn.Open();
                ret = InsertCommand.ExecuteScalar();
            }
            catch (Exception ex)
            {
                throw ex;
            }

            finally
            {

                cn.Close();
                cn.Dispose();

            }

            return ret;
        }
        /// <summary>
        /// Same as InsertValuesReturnIdentity, but the batch turns ANSI_WARNINGS off before the
        /// insert. As a result, a string longer than its column is truncated instead of raising an
        /// error. The batch ends by switching the setting back on.
        /// </summary>
        public static object InsertValuesReturnIdentityAnsiWarningsOff(string Table, string IdentityColumn, string Connection, params SqlParameter[] parameters)
        {
            SqlConnection cn = new SqlConnection(Connection);
            SqlCommand InsertCommand;

            List<string> sqlNames = new List<string>();
            List<string> sqlValues = new List<string>();

            object ret = null;

            foreach (SqlParameter p in parameters)
            {
                sqlNames.Add(p.ParameterName);
                sqlValues.Add("@" + p.ParameterName);
            }
            string fieldNames = string.Join(",", sqlNames.ToArray());
            string fieldValues = string.Join(",", sqlValues.ToArray());

            //  INSERT INTO Test (ColA, ColB, ColC) VALUES(@ColA,@ColB,@ColC) ; SELECT SCOPE_IDENTITY() AS NewID; 
            InsertCommand = new SqlCommand(String.Format("set ansi_warnings off;SET NOCOUNT ON;INSERT INTO {0} ({1}) VALUES ({2}); SELECT SCOPE_IDENTITY() AS NewID;set ansi_warnings on;", Table, fieldNames, fieldValues), cn);
            Helper.AttachParameters(InsertCommand, parameters);

            try
            {

                cn.Open();

                ret = InsertCommand.ExecuteScalar();
            }
            catch (Exception ex)
            {
                throw ex;
            }

            finally
            {
                cn.Close();
                cn.Dispose();

            }

            return ret;
        }



    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;

namespace Valrovio.Framework.Database
{
    /// <summary>
    /// Server-level maintenance on SQL Server: killing sessions, taking databases offline or
    /// online, detaching them, and listing them. Every method opens its own connection from the
    /// stored connection string.
    /// </summary>
    public class DBMaintenance
    {
        private string m_strConnection;

        public DBMaintenance(string strConnection)
        {
            // Only the string is kept. No connection stays open between calls.
            m_strConnection = strConnection;
        }


        /// <summary>
        /// Removes all active Sql Server processes on a database
        /// </summary>
        /// <param name="strDatabasename">Database to kill processes on</param>
        public void KillProcesses(string strDatabasename)
        {

            // cmd1 reads the session ids and cmd runs the kills, both on the same connection.
            SqlConnection conn = new SqlConnection();
            SqlCommand cmd = new SqlCommand();
            SqlCommand cmd1 = new SqlCommand();
            ArrayList alSpids = new ArrayList();



            /// OPEN A CONNECTION ///********************
            try
            {
                conn.ConnectionString = m_strConnection;
                conn.Open();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            /// OPEN A CONNETION ///********************



            try
            {
                cmd1.Connection = conn;
                // This reads sysprocesses, so the login needs permission to see other sessions.
                // The name is passed as a parameter. A null name becomes an empty string, which
                // matches no database. This method's own session cannot be killed, so it is left out.
                cmd1.CommandText = "select spid from sysprocesses where db_name(dbid) = @dbname and spid <> @@SPID";
                cmd1.Parameters.AddWithValue("@dbname", strDatabasename ?? string.Empty);
                

                /// EXECUTE THE QUERY ///********************
                SqlDataReader dr = cmd1.ExecuteReader();

                while (dr.Read())
                {
                    // All spids are collected first and the reader is closed, because the
                    // connection cannot run KILL while a reader is still open on it.
                    alSpids.Add(dr["spid"]);
                }
                dr.Close();
                /// EXECUTE THE QUERY ///********************



                for (int i = 0; i < alSpids.Count; i++)
                {
                    /// CREATE NEW QUERY COMMAND ///*********
                    cmd.Connection = conn;
                    cmd.CommandType = CommandType.Text;
                    // The spid comes from the server as a number, so it is concatenated into the
                    // text. KILL does not accept a variable.
                    cmd.CommandText = "Kill " + alSpids[i];
                    /// CREATE NEW QUERY COMMAND ///*********



                    /// EXECUTE THE QUERY ///*********
                    cmd.ExecuteNonQuery();
                    /// EXECUTE THE QUERY ///*********
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                /// CLOSE THE CONNECTION ///*****
                conn.Close();
                /// CLOSE THE CONNECTION ///*****
            }
        }




        /// <summary>
        /// Returns how many sessions are using the named database, or 0 if the query returns no
        /// row.
        /// </summary>
        public int GetConnectedProcessCount(string strDatabasename)
        {
            SqlConnection conn = new SqlConnection();
            SqlCommand cmd = new SqlCommand();



            /// OPEN A CONNECTION ///********************
            try
            {
                conn.ConnectionString = m_strConnection;
                conn.Open();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            /// OPEN A CONNETION ///********************

            try
            {
                cmd.Connection = conn;
                cmd.CommandText = "select count(spid) as cntConnectedProcesses from sysprocesses where db_name(dbid) = @dbname";
                cmd.Parameters.AddWithValue("@dbname", strDatabasename ?? string.Empty);

                /// EXECUTE THE QUERY ///********************
                SqlDataReader dr = cmd.ExecuteReader();

                if (dr.Read())
                {
                    // count() returns an int, so a direct cast works. Returning here skips
                    // dr.Close, but the finally block still closes the connection.
                    return (int)dr["cntConnectedProcesses"];
                }
                dr.Close();
                /// EXECUTE THE QUERY ///********************
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                /// CLOSE THE CONNECTION ///*****
                conn.Close();
                /// CLOSE THE CONNECTION ///*****
            }

            return 0;
        }


        /// <summary>
        /// Puts a database offline
        /// </summary>
        /// <param name="strDatabasename">Database to put offline</param>
        public void TakeOffline(string strDatabasename)
        {
            SqlConnection conn = new SqlConnection();
            SqlCommand cmd = new SqlCommand();


            /// OPEN A CONNECTION ///********************
            try
            {
                conn.ConnectionString = m_strConnection;
                conn.Open();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            /// OPEN A CONNETION ///********************


            try
            {

                /// CREATE NEW QUERY COMMAND ///*********
                cmd.Connection = conn;
                // sp_dboption takes the database name as a parameter. Sessions that are still
                // connected can stop the database from going offline, so KillProcesses may need to
                // run first.
                cmd.CommandText = "exec sp_dboption @dbname, 'offline', 'TRUE'";
                cmd.Parameters.AddWithValue("@dbname", strDatabasename ?? string.Empty);
                /// CREATE NEW QUERY COMMAND ///*********




                /// EXECUTE THE QUERY ///*********
                cmd.ExecuteNonQuery();
                /// EXECUTE THE QUERY ///*********

            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                /// CLOSE THE CONNECTION ///*****
                conn.Close();
                conn.Dispose();
                /// CLOSE THE CONNECTION ///*****
            }
        }

        /// <summary>
        /// Puts a database online
        /// </summary>
        /// <param name="strDatabasename">Database to put online</param>
        public void PutOnline(string strDatabasename)
        {
            SqlConnection conn = new SqlConnection();
            SqlCommand cmd = new SqlCommand();


            /// OPEN A CONNECTION ///********************
            try
            {
                conn.ConnectionString = m_strConnection;
                conn.Open();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            /// OPEN A CONNETION ///********************


            try
            {

                /// CREATE NEW QUERY COMMAND ///*********
                cmd.Connection = conn;
                // This is the reverse of TakeOffline and uses the same procedure with 'FALSE'.
                cmd.CommandText = "exec sp_dboption @dbname, 'offline', 'FALSE'";
                cmd.Parameters.AddWithValue("@dbname", strDatabasename ?? string.Empty);
                /// CREATE NEW QUERY COMMAND ///*********



                /// EXECUTE THE QUERY ///*********
                cmd.ExecuteNonQuery();
                /// EXECUTE THE QUERY ///*********

            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                /// CLOSE THE CONNECTION ///*****
                conn.Close();
                /// CLOSE THE CONNECTION ///*****
            }
        }





        /// <summary>
        /// Verifys a database's existance on the active server
        /// </summary>
        /// <param name="strDatabasename">Specifies the database name to verify</param>
        public bool DatabaseExists(string strDatabasename)
        {
            SqlConnection conn = new SqlConnection();


            /// OPEN A CONNECTION ///********************
            try
            {
                conn.ConnectionString = m_strConnection;
                conn.Open();
            }
            catch (Exception)
            {
                // The original exception is dropped. Callers get only this fixed message.
                throw new Exception("Failed to open connection to server. (Database Exists)");
            }
            /// OPEN A CONNETION ///********************


            try
            {
                // The name is compared against sysdatabases. The server's collation decides
                // whether the comparison ignores case.
                SqlCommand cmd = new SqlCommand("Select name from sysdatabases where name =  @dbname", conn);
                cmd.Parameters.AddWithValue("@dbname", strDatabasename ?? string.Empty);
                SqlDataReader dr = cmd.ExecuteReader();

                if (dr.Read())
                {
                    // Returning from inside try still runs the finally block, so the connection is
                    // closed.
                    return true;
                }
            }
            catch (Exception)
            {
                throw new Exception("Failed to access server. (Database Exists)");
            }
            finally
            {
                /// CLOSE THE CONNECTION ///*****
                conn.Close();
                /// CLOSE THE CONNECTION ///*****
            }

            return false;
        }




        /// <summary>
        /// Detachs a database from the instance of SQL server
        /// </summary>
        /// <param name="strDatabasename">Database to detach</param>
        public void DetachDatabase(string strDatabasename)
        {
            SqlConnection conn = new SqlConnection();
            SqlCommand cmd = new SqlCommand();


            /// OPEN A CONNECTION ///********************
            conn.ConnectionString = m_strConnection;
            // Unlike the other methods, open failures are not wrapped here. They reach the caller
            // directly.
            conn.Open();
            /// OPEN A CONNETION ///********************

            try
            {

                /// CREATE NEW QUERY COMMAND ///*********
                cmd.Connection = conn;
                // The same parameter is bound to the procedure's @dbname argument.
                cmd.CommandText = "exec sp_detach_db @dbname = @dbname";
                cmd.Parameters.AddWithValue("@dbname", strDatabasename ?? string.Empty);
                /// CREATE NEW QUERY COMMAND ///*********



                /// EXECUTE THE QUERY ///*********
                cmd.ExecuteNonQuery();
                /// EXECUTE THE QUERY ///*********

            }
            finally
            {
                /// CLOSE THE CONNECTION ///*****
                conn.Close();
                conn.Dispose();
                /// CLOSE THE CONNECTION ///*****
            }
        }



        #region Database discovery

        /// <summary>
        /// Returns all databases on the connected server
        /// </summary>
        /// <returns>DataTable that represents all databases</returns>
        public DataTable SystemDatabases()
        {
            // Reads master directly, so this works no matter which database the connection string
            // points to.
            return Helper.Lookup.DLookupDataTableWithCommand("select * from master.dbo.sysdatabases", m_strConnection);
        }



        /// <summary>
        /// Returns databases from the server that match the filter
        /// </summary>
        /// <param name="Filter">Filter that will returned databases match</param>
        /// <returns>DataTable that represents all databases</returns>
        public DataTable SystemDatabases(string Filter)
        {
            // Single quotes in Filter are doubled so the value stays one literal. The filter is a
            // LIKE pattern, so % and _ act as wildcards. For example, "Sales%" matches Sales and
            // Sales2020.
            return Helper.Lookup.DLookupDataTableWithCommand("select * from master.dbo.sysdatabases where Name like '" + (Filter ?? string.Empty).Replace("'", "''") + "'", m_strConnection);
        }


        /// <summary>
        /// Returns all databases on the connected server
        /// </summary>
        /// <returns>List(Of string)</returns>
        public List<string> SystemDatabasesCollection()
        {
            List<string> databases = new List<string>();
            foreach (DataRow target in SystemDatabases().Rows)
            {
                // Name is never null in sysdatabases, so the cast to string does not fail on
                // DBNull.
                databases.Add((string)target["Name"]);
            }

            return databases;
        }



        /// <summary>
        /// Returns databases from the server that match the filter
        /// </summary>
        /// <param name="Filter">Filter that will returned databases match</param>
        /// <returns>List(of string)</returns>
        public List<string> SystemDatabasesCollection(string Filter)
        {
            List<string> databases = new List<string>();
            foreach (DataRow target in SystemDatabases(Filter).Rows)
            {
                databases.Add((string)target["Name"]);
            }

            return databases;
        }




        /// <summary>
        /// Returns only user defined databases on the server, excludes SQL system databases
        /// </summary>
        /// <returns>DataTable that represents the only user databases on a server</returns>
        public DataTable UserDatabases()
        {
            // Only the four named system databases are excluded. Any other database on the server
            // is counted as a user database.
            return Helper.Lookup.DLookupDataTableWithCommand("select * from master.dbo.sysdatabases where Name not in ('master', 'model', 'msdb', 'tempdb')", m_strConnection);
        }




        /// <summary>
        /// Returns only user defined databases on the server, excludes SQL system databases.  Filter is applied to user defined
        /// databases
        /// </summary>
        public DataTable UserDatabases(string Filter)
        {
            // Quotes in Filter are doubled here in the same way as in SystemDatabases.
            return Helper.Lookup.DLookupDataTableWithCommand("select * from master.dbo.sysdatabases where Name not in ('master', 'model', 'msdb', 'tempdb') and Name like '" + (Filter ?? string.Empty).Replace("'", "''") + "'", m_strConnection);
        }



        /// <summary>
        /// Returns only user defined databases on the server, excludes SQL system databases
        /// </summary>
        /// <returns>List(Of String) of only user defined databases</returns>
        public List<string> UserDatabasesCollection()
        {
            List<string> databases = new List<string>();
            foreach (DataRow target in UserDatabases().Rows)
            {
                databases.Add((string)target["Name"]);
            }

            return databases;
        }



        /// <summary>
        /// Returns only user defined databases on the server, excludes SQL system databases.  Results are filtered by the
        /// filter paramater.
        /// </summary>
        /// <param name="Filter">Filter to apply to results</param>
        /// <returns>List(Of String) of user defined databases</returns>
        public List<string> UserDatabasesCollection(string Filter)
        {
            List<string> databases = new List<string>();
            foreach (DataRow target in UserDatabases(Filter).Rows)
            {
                databases.Add((string)target["Name"]);
            }

            return databases;
        }
        #endregion
    }
}

using System;
using System.Collections.Generic;
using System.Data.Sql;
using System.Data;
using System.Data.SqlClient;

namespace Valrovio.Framework.Database
{
    /// <summary>
    /// Static helpers that check whether a SQL Server connection works and list SQL Server
    /// instances on the network.
    /// </summary>
    public class DBDiagnostics
    {
        /// <summary>
        /// Verifies a database connection is valid, simple exception passthrough if error occurs
        /// </summary>
        /// <param name="ConnectionString">ConnectionString to the database verify</param>
        /// <returns>True if connection is valid and successful</returns>
        public static bool VerifyDBConnectionAllowExceptions(string ConnectionString)
        {
            bool bolIsVerified = false;
            SqlConnection sqlConn = new SqlConnection();
            sqlConn.ConnectionString = ConnectionString;
            SqlDataReader dr;

            // The query only needs to return a single row. Reading that row proves that both the
            // login and the query path work, not just that the socket opened.
            SqlCommand sqlCmd = new SqlCommand("SELECT getdate() as dateverify", sqlConn);
            try
            {
                // This variant passes open failures to the caller unchanged, so callers can tell a
                // bad server from bad credentials.
                sqlConn.Open();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            try
            {
                // CloseConnection ties the connection's lifetime to the reader. The finally block
                // still closes the connection if Read or Close throws.
                dr = sqlCmd.ExecuteReader(CommandBehavior.CloseConnection);
                if (dr.Read())
                {
                    // This becomes true only when a row actually came back. An empty result still
                    // returns false without throwing.
                    bolIsVerified = true;
                }
                dr.Close();
            }
            catch (Exception ex)
            {
                bolIsVerified = false;
                throw ex;
            }
            finally
            {
                // Closing a connection that is already closed has no effect, so this is harmless
                // after the reader has closed it.
                sqlConn.Close();
            }
            return bolIsVerified;
        }




        /// <summary>
        /// Verifies a database connection is valid, exceptions are ignored
        /// </summary>
        /// <param name="ConnectionString">ConnectionString to the database to verify</param>
        /// <returns>True if connection is valid and successful</returns>
        public static bool VerifyDBConnection(string ConnectionString)
        {
            bool bolIsVerified = false;
            SqlConnection sqlConn = new SqlConnection();
            sqlConn.ConnectionString = ConnectionString;
            SqlDataReader dr;

            SqlCommand sqlCmd = new SqlCommand("SELECT getdate() as dateverify", sqlConn);

            // Any exception while opening is turned into false, so callers of this variant never
            // see why the check failed.
            try
            {
                sqlConn.Open();
            }
            catch (Exception)
            {
                bolIsVerified = false;
                return bolIsVerified;
            }

            try
            {
                dr = sqlCmd.ExecuteReader(CommandBehavior.CloseConnection);
                if (dr.Read())
                {
                    bolIsVerified = true;
                }
                dr.Close();
            }
            catch (Exception)
            {
                // Query failures also become false. The finally block still releases the
                // connection.
                bolIsVerified = false;
            }
            finally
            {
                sqlConn.Close();
            }
            return bolIsVerified;
        }





        /// <summary>
        /// Finds all active MS SQL Servers on the network agnostic of instance
        /// </summary>
        public static List<string> FindServers()
        {
            // An empty instance name matches every server. See the overload below.
            return FindServers(string.Empty);
        }





        /// <summary>
        /// Finds all active MS SQL Servers on the network with a specific instance name, if instance name is blank, all
        /// servers are returned.
        /// </summary>
        public static List<string> FindServers(string InstanceName)
        {
            List<string> servers = new List<string>();

            // The enumerator broadcasts on the network, so results depend on firewalls and on
            // whether the Browser service is running. The call can take several seconds.
            SqlDataSourceEnumerator instance = SqlDataSourceEnumerator.Instance;
            DataTable dt = instance.GetDataSources();
            foreach (DataRow dr in dt.Rows)
            {
                // The comparison ignores case. The empty-name check lets every row through,
                // including rows for default instances that have no instance name.
                if (dr[dt.Columns["InstanceName"]].ToString().ToLower() == InstanceName.ToLower() || string.IsNullOrEmpty(InstanceName))
                {
                    servers.Add(dr[dt.Columns["ServerName"]].ToString());
                }
            }
            return servers;
        }







        /// <summary>
        /// Returns a datatable of all SQL servers on the network, columns: [InstanceName] and [ServerName]
        /// </summary>
        public static DataTable FindServersDataTable()
        {
            // This returns the enumerator's raw table, so the columns are whatever the provider
            // supplies, not just InstanceName and ServerName.
            SqlDataSourceEnumerator instance = SqlDataSourceEnumerator.Instance;
            DataTable dt = instance.GetDataSources();
            return dt;
        }


    }
}

using System;
using System.Data.SqlClient;

namespace Valrovio.Framework.Configuration
{
    /// <summary>
    /// Keeps settings as key/value rows in a table named configuration. One connection object is
    /// shared by all calls and is opened and closed around each operation.
    /// </summary>
    public class DBAppSettings
    {
        /// <summary>
        /// Because this single connection is shared, an instance must not be used from several
        /// threads at once.
        /// </summary>
        private SqlConnection sqlConn;

        /// <summary>
        /// Initializes a new instance of the DBAppSettings class
        /// </summary>
        /// <param name="ConnectionString">ConnectionString to the database which settings reside in</param>
        public DBAppSettings(string ConnectionString)
        {
            sqlConn = new SqlConnection();
            sqlConn.ConnectionString = ConnectionString;
        }

        /// <summary>
        /// Initializes a new instance of the DBAppSettings class
        /// </summary>
        /// <param name="strServer">Database server which settings and connection reside in</param>
        /// <param name="strDatabase">Database which settings and connection reside in</param>
        /// <param name="strUsername">Username to connect to the database with</param>
        /// <param name="strPassword">Password to connect to the database with</param>
        public DBAppSettings(string strServer, string strDatabase, string strUsername, string strPassword)
        {
            sqlConn = new SqlConnection();
            // The values are concatenated into the string without escaping, so a ';' or '=' in any
            // argument changes the meaning of the connection string.
            sqlConn.ConnectionString = "SERVER=" + strServer + ";DATABASE=" + strDatabase + ";User ID=" + strUsername + ";Pwd=" + strPassword;
        }


        /// <summary>
        /// Initializes a new instance of the DBAppSettings class
        /// </summary>
        /// <param name="strServer">Database server which settings and connection reside in</param>
        /// <param name="strInstance">SQL Instance on the server hosting settings and database</param>
        /// <param name="strDatabase">Database which settings and connection reside in</param>
        /// <param name="strUsername">Username to connect to the database with</param>
        /// <param name="strPassword">Password to connect to the database with</param>
        public DBAppSettings(string strServer, string strInstance, string strDatabase, string strUsername, string strPassword)
        {
            string inst = "";
            // The instance is added as server\instance only when one is given. Otherwise the
            // default instance is used.
            if (!string.IsNullOrEmpty(strInstance)) inst = @"\" + strInstance;

            sqlConn = new SqlConnection();
            sqlConn.ConnectionString = "SERVER=" + strServer + inst + ";DATABASE=" + strDatabase + ";User ID=" + strUsername + ";Pwd=" + strPassword;
        }

        /// <summary>
        /// Gets a setting from a key value
        /// </summary>
        /// <param name="strKey">Specifies the setting key to get</param>
        /// <param name="strDefault">Specifies the default value if not found</param>
        /// <returns>The value of the specified key</returns>
        public string GetSetting(string strKey, string strDefault)
        {
            // The default is returned when no row matches. A stored NULL is returned as an empty
            // string, because DBNull.ToString() is empty.
            string val = strDefault;
            SqlDataReader dr;
            SqlCommand cmd;

            cmd = new SqlCommand("SELECT configuration_configurationvalue FROM configuration where configuration_configurationkey = @key", sqlConn);
            // SqlClient accepts the name without the @ prefix.
            cmd.Parameters.AddWithValue("key", strKey);

            try
            {
                sqlConn.Open();
            }
            catch (Exception ex)
            {
                throw ex;
            }

            try
            {
                dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    val = dr["configuration_configurationvalue"].ToString();
                }
                dr.Close();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // The connection is closed on every path so that the next call can open it again.
                sqlConn.Close();
            }

            return val;
        }



        /// <summary>
        /// Saves a setting key and value in persistence
        /// </summary>
        /// <param name="strKey">Specifies the key to save</param>
        /// <param name="strVal">Specifies the value to save</param>
        /// <returns>True if a record was updated or inserted</returns>
        public bool SaveSetting(string strKey, string strVal)
        {
            SqlDataReader dr;
            SqlCommand cmd, cmd1;
            bool recordsAffected = false;

            cmd = new SqlCommand("SELECT configuration_configurationvalue FROM configuration where configuration_configurationkey = @key", sqlConn);
            cmd.Parameters.AddWithValue("key", strKey);

            try
            {
                sqlConn.Open();
            }
            catch (Exception ex)
            {
                throw ex;
            }


            // -- determine if key already exists, if so update else insert
            try
            {
                // The SELECT decides whether the key exists, and then either an UPDATE or an
                // INSERT follows. The check and the write are not atomic, so two callers saving a
                // new key at the same moment can both insert.
                dr = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);

                if (dr.Read())
                {
                    // The connection is closed and reopened because the open reader still occupies
                    // it, and the second command cannot run until the reader is released.
                    sqlConn.Close();
                    sqlConn.Open();
                    cmd1 = new SqlCommand("UPDATE configuration SET configuration_configurationvalue = @value WHERE configuration_configurationkey = @key", sqlConn);

                    cmd1.Parameters.AddWithValue("key", strKey);
                    cmd1.Parameters.AddWithValue("value", strVal);
                    recordsAffected = cmd1.ExecuteNonQuery() > 0;
                }
                else
                {
                    sqlConn.Close();
                    sqlConn.Open();
                    cmd1 = new SqlCommand("INSERT INTO configuration( configuration_configurationkey, configuration_configurationvalue) VALUES ( @key, @value )", sqlConn);

                    cmd1.Parameters.AddWithValue("key", strKey);
                    cmd1.Parameters.AddWithValue("value", strVal);
                    recordsAffected = cmd1.ExecuteNonQuery() > 0;
                }

                // By this point the connection has already been closed, so closing the reader only
                // releases the reader itself.
                dr.Close();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                sqlConn.Close();
            }

            return recordsAffected;
        }




        /// <summary>
        /// Deletes a setting from persistence
        /// </summary>
        /// <param name="strKey">Specifies the key to remove and its value</param>
        /// <returns>If the key does nto exist the function returns false</returns>
        public bool DeleteSetting(string strKey)
        {
            SqlCommand cmd;
            bool recordsAffected = false;

            cmd = new SqlCommand("DELETE FROM configuration where configuration_configurationkey = @key", sqlConn);
            cmd.Parameters.AddWithValue("key", strKey);

            try
            {
                sqlConn.Open();
                // Returns false when no row had that key. A delete never fails just because the
                // key is missing.
                recordsAffected = cmd.ExecuteNonQuery() > 0;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                sqlConn.Close();
            }

            return recordsAffected;
        }
    }
}

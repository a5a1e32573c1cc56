/*
 * Runs a full SQL Server BACKUP DATABASE to a disk file, in three overloads. The first uses the
 * caller's connection string, the second adds a media password, and the third builds a connection
 * to the master database from server, instance and credentials through Helper.ConnectionString.
 * Each call opens its own connection and sends one parameterized command with no timeout. The
 * connection is closed and disposed in finally, whether the backup succeeds or throws.
 */
using System;
using System.Data.SqlClient;
using System.Data;

namespace Valrovio.Framework.Database
{
    public class BackupDatabase
    {
        public void Backup(string ConnectionString, string BackupFileName, string DatabaseToBackup)
        {

            SqlConnection cn = new SqlConnection();
            cn.ConnectionString = ConnectionString;

            try
            {
                cn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.CommandType = CommandType.Text;
                // A timeout of zero lets the backup run as long as it needs, so a large database
                // is not cut off by the default command timeout.
                cmd.CommandTimeout = 0;
                // WITH INIT overwrites any backup sets already in the target file, so afterwards
                // the file holds only this backup.
                cmd.CommandText = "BACKUP DATABASE @database TO DISK = @backupFile WITH INIT";
                cmd.Parameters.AddWithValue("@database", DatabaseToBackup);
                cmd.Parameters.AddWithValue("@backupFile", BackupFileName);
                cmd.Connection = cn;
                cmd.ExecuteNonQuery();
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

        public void Backup(string ConnectionString, string BackupFileName, string DatabaseToBackup, string MediaPassword)
        {

            SqlConnection cn = new SqlConnection();
            cn.ConnectionString = ConnectionString;

            try
            {
                cn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.CommandType = CommandType.Text;
                cmd.CommandTimeout = 0;
                cmd.CommandText = "BACKUP DATABASE @database TO DISK = @backupFile WITH INIT, MEDIAPASSWORD = @mediaPassword";
                cmd.Parameters.AddWithValue("@database", DatabaseToBackup);
                cmd.Parameters.AddWithValue("@backupFile", BackupFileName);
                // A null password is replaced by an empty string, so the @mediaPassword parameter
                // always carries a value.
                cmd.Parameters.AddWithValue("@mediaPassword", MediaPassword ?? string.Empty);
                cmd.Connection = cn;
                cmd.ExecuteNonQuery();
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

        public void Backup(string Server, string Instance, string User, string Password, string BackupFileName ,string DatabaseToBackup)
        {

            SqlConnection cn = new SqlConnection();
            // Connects to master rather than to the database being backed up. An empty or null
            // Instance leaves Server alone as the host name.
            cn.ConnectionString = Helper.ConnectionString(Server, Instance, "master",User,Password);
            try
            {
                cn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.CommandType = CommandType.Text;
                cmd.CommandTimeout = 0;
                cmd.CommandText = "BACKUP DATABASE @database TO DISK = @backupFile WITH INIT";
                cmd.Parameters.AddWithValue("@database", DatabaseToBackup);
                cmd.Parameters.AddWithValue("@backupFile", BackupFileName);
                cmd.Connection = cn;
                cmd.ExecuteNonQuery();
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


    }
}

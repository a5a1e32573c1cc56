/*
 * Runs SQL Server RESTORE DATABASE from a disk backup file, in three overloads that match the
 * backup class. The first uses the caller's connection string, the second adds a media password,
 * and the third builds a connection to master from server, instance and credentials. Each overload
 * opens its own connection and sends one parameterized command with no timeout. The connection is
 * closed and disposed in finally on success or failure.
 */
using System;
using System.Data.SqlClient;
using System.Data;


namespace Valrovio.Framework.Database
{
    public class RestoreDatabase
    {
        public void Restore(string ConnectionString, string BackupFileName, string RestoredDatabaseName)
        {

            SqlConnection cn = new SqlConnection();
            cn.ConnectionString = ConnectionString;
            try
            {
                cn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.CommandType = CommandType.Text;
                // Zero disables the command timeout, so a long restore is not aborted on the
                // client side.
                cmd.CommandTimeout = 0;
                // WITH REPLACE restores over an existing database of the same name instead of
                // stopping. The target name comes from RestoredDatabaseName, not from the backup
                // file.
                cmd.CommandText = "RESTORE DATABASE @database FROM DISK = @backupFile WITH REPLACE ";
                cmd.Parameters.AddWithValue("@database", RestoredDatabaseName);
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

        public void Restore(string ConnectionString, string BackupFileName, string RestoredDatabaseName, string MediaPassword)
        {

            SqlConnection cn = new SqlConnection();
            cn.ConnectionString = ConnectionString;
            try
            {
                cn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.CommandType = CommandType.Text;
                cmd.CommandTimeout = 0;
                cmd.CommandText = "RESTORE DATABASE @database FROM DISK = @backupFile WITH REPLACE , MEDIAPASSWORD = @mediaPassword";
                cmd.Parameters.AddWithValue("@database", RestoredDatabaseName);
                cmd.Parameters.AddWithValue("@backupFile", BackupFileName);
                // A null password becomes an empty string, so the @mediaPassword parameter is
                // always given a value.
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

        public void Restore(string Server, string Instance, string User, string Password, string BackupFileName, string RestoredDatabaseName)
        {

            SqlConnection cn = new SqlConnection();
            // Connects to master, so this session is not using the database being restored. An
            // empty Instance leaves Server alone as the host.
            cn.ConnectionString = Helper.ConnectionString(Server, Instance, "master", User, Password);
            try
            {
                cn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.CommandType = CommandType.Text;
                cmd.CommandTimeout = 0;
                cmd.CommandText = "RESTORE DATABASE @database FROM DISK = @backupFile WITH REPLACE ";
                cmd.Parameters.AddWithValue("@database", RestoredDatabaseName);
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

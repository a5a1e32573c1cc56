using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Valrovio.Framework.Diagnostics;
using System.Management;

namespace Valrovio.Framework.Database
{
  /// <summary>
  /// Provides utility methods to help with performing database actions.
  /// </summary>
  public class DatabaseHelper : IDisposable
  {
    /// <summary>
    /// The one connection every method shares. ReopenConnectionIfClosed opens it when needed, and
    /// it stays open between calls until Dispose.
    /// </summary>
    private SqlConnection sqlConnDatabase = null;
    private bool disposed = false;

    #region Destructors
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The connection is only released when called from Dispose, never from the finalizer. The
    /// disposed flag makes a second call do nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!disposed)
      {
        if (disposing)
        {
          DisposeConnection();
        }
      }
      disposed = true;
    }

    ~DatabaseHelper()
    {
      // At finalization the connection may already be finalized itself, so it is not touched here.
      Dispose(false);
    }
    #endregion

    #region Sql Connection Properties

    ///<summary>
    ///DatabaseHelper constructor with an connection string passed in.
    ///</summary>
    ///<param name="DatabaseConnectionString">Connection string to be passed in.</param>
    public DatabaseHelper(string DatabaseConnectionString)
    {
      sqlConnDatabase = new SqlConnection();
      sqlConnDatabase.ConnectionString = DatabaseConnectionString;
    }

    /// <summary>
    /// Construct a new helper with the specified parameters.
    /// </summary>
    /// <param name="ServerName">Name of SQL Server to connect to.</param>
    /// <param name="Port">Port to connect to.</param>
    /// <param name="Timeout">Length of time object will wait before terminating itself.</param>
    /// <param name="InstanceName">Name of SQL Server instance.</param>
    /// <param name="Database">Database Name.</param>
    /// <param name="User">User to connect as.</param>
    /// <param name="Password">Password to connect to database.</param>
    public DatabaseHelper(string ServerName, string Port, string Timeout, string InstanceName,
      string Database, string User, string Password)
      : this(ServerName, Port, Convert.ToInt32(Timeout),
        InstanceName, Database, User, Password)
    { }

    ///<summary>
    ///DatabaseHelper constructor with several parameters passed in.
    ///</summary>
    ///<param name="ServerName">Server Name to be passed in.</param>
    ///<param name="Port">Port number to be passed in.</param>
    ///<param name="Timeout">Number of seconds to wait before timing out.</param>
    ///<param name="InstanceName">Instance name to be passed in.</param>
    ///<param name="Database">Database name to be passed in.</param>
    ///<param name="User">User name to be passed in.</param>
    ///<param name="Password">Password to be passed in.</param>
    public DatabaseHelper(string ServerName, string Port, int Timeout, string InstanceName,
      string Database, string User, string Password)
    {
      sqlConnDatabase = new SqlConnection();
      sqlConnDatabase.ConnectionString = Helper.SqlConnectionString(ServerName, Port, Timeout, InstanceName,
        Database, User, Password);
    }
    #endregion

    #region Database Helper Methods

    /// <summary>
    /// Disposes of the current sql connection.
    /// </summary>
    private void DisposeConnection()
    {
      if (sqlConnDatabase != null)
      {
        sqlConnDatabase.Dispose();
      }
    }

    /// <summary>
    /// Open the connection if closed; nothing otherwise.
    /// </summary>
    private void ReopenConnectionIfClosed()
    {
      // Only a Closed connection is opened. Open, Connecting and Broken states pass through
      // unchanged.
      if (sqlConnDatabase.State == ConnectionState.Closed)
      {
        sqlConnDatabase.Open();
      }
    }

    /// <summary>
    /// Wraps a name in brackets so it is used as a single identifier.
    /// </summary>
    /// <param name="name">Name to quote.</param>
    /// <returns>The bracketed name.</returns>
    private static string QuoteIdentifier(string name)
    {
      // Doubling ']' stops the name from closing the brackets early, e.g. "a]b" becomes "[a]]b]".
      // Null gives "[]".
      return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
    }

    ///<summary>
    /// This method runs the CREATE USER SQL command.
    ///</summary>
    ///<param name="User">The login used for the user.</param>
    ///<param name="Login">The name of the User to add</param>
    public void AddUser(string User, string Login)
    {
      SqlCommand sqlCommand;

      // This runs outside the try, so a connection failure reaches the caller unwrapped.
      ReopenConnectionIfClosed();
      try
      {
        sqlCommand = new SqlCommand();
        sqlCommand.Connection = sqlConnDatabase;
        sqlCommand.CommandType = CommandType.Text;
        // Names are bracket-quoted because identifiers cannot be sent as parameters.
        sqlCommand.CommandText = "CREATE USER " + QuoteIdentifier(User) + " FOR LOGIN " + QuoteIdentifier(Login) + ";";
        sqlCommand.ExecuteNonQuery();
      }
      catch (Exception e)
      {
        // The inner message and stack trace survive only as text; the original exception is not
        // attached as InnerException.
        throw new Exception("Failed to access server. (Add User Not Logged)" + e.Message + e.StackTrace);
      }
    }

    /// <summary>
    /// Drop a user from the current database.
    /// </summary>
    /// <param name="User">User name to drop.</param>
    public void DropUser(string User)
    {
      SqlCommand sqlCommand;
      ReopenConnectionIfClosed();
      try
      {
        sqlCommand = new SqlCommand();
        sqlCommand.Connection = sqlConnDatabase;
        sqlCommand.CommandType = CommandType.Text;
        sqlCommand.CommandText = "DROP USER " + QuoteIdentifier(User) + ";";
        sqlCommand.ExecuteNonQuery();
      }
      catch (Exception e)
      {
        throw new Exception("Failed to drop user." + e.Message + e.StackTrace);
      }
    }

    /// <summary>
    /// Adds a member to the specified role.
    /// </summary>
    /// <param name="strMemberName">Name of the member to add.</param>
    /// <param name="strRoleName">Role name to add the member to.</param>
    public void AddRoleMember(string strMemberName, string strRoleName)
    {
      SqlCommand sqlCommand;

      ReopenConnectionIfClosed();
      try
      {
        sqlCommand = new SqlCommand();
        sqlCommand.Connection = sqlConnDatabase;
        sqlCommand.CommandType = CommandType.StoredProcedure;
        sqlCommand.CommandText = "sp_addrolemember";
        // The stored procedure takes the names as values, so parameters are used here and no
        // quoting is needed.
        sqlCommand.Parameters.Add(new SqlParameter("@membername", strMemberName));
        sqlCommand.Parameters.Add(new SqlParameter("@rolename", strRoleName));
        sqlCommand.ExecuteNonQuery();
      }
      catch (Exception e)
      {
        throw new Exception("Failed to access server. (Add Role Member)" + e.Message + e.StackTrace);
      }
    }

    /// <summary>
    /// Checks if the specified Sql Server 2005 instance is installed on the 
    /// local machine.
    /// </summary>
    /// <param name="InstanceName">Name of the IntanceName need to check for.</param>
    /// <returns>true if the instance is installed, false otherwise.</returns>
    public bool Sql2005InstanceInstalled(string InstanceName)
    {
      string Key, CurrentVersion;

      Key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Microsoft SQL Server\" + InstanceName +
        @"\MSSQLServer\CurrentVersion";

      // A missing key makes Registry.GetValue return null, and a missing value returns the
      // String.Empty default. Both become empty and mean "not installed".
      CurrentVersion = Convert.ToString(Registry.GetValue(Key, "CurrentVersion", String.Empty));

      if (String.IsNullOrEmpty(CurrentVersion))
      {
        return false;
      }
      else
      {
        return true;
      }
    }

    ///<summary>
    ///Executes SQL split into batches on GO lines, without catching errors.
    ///</summary>
    ///<param name="strSql">SQL to be executed.</param>
    public void ExecuteSqlWithoutExceptionHandling(string strSql)
    {
      ReopenConnectionIfClosed();

      string[] arrayAdhoc;
      // Multiline lets ^ match at every line start, and \b keeps words like "GOTO" whole. "SELECT
      // 1\nGO\nSELECT 2" splits into "SELECT 1\n" and "\nSELECT 2". An indented GO does not split.
      Regex reg = new Regex(@"^GO\b", RegexOptions.Multiline | RegexOptions.IgnoreCase);

      arrayAdhoc = reg.Split(strSql);
      // One command runs every batch in order on the same connection, so session settings from
      // earlier batches carry into later ones.
      SqlCommand sqlCommand = new SqlCommand();
      sqlCommand.Connection = sqlConnDatabase;

      foreach (string sql in arrayAdhoc)
      {
        // Only zero-length pieces are skipped. A whitespace-only piece, such as the text after a
        // final GO, is still executed.
        if (sql.Length > 0)
        {
          sqlCommand.CommandText = sql;
          sqlCommand.CommandType = CommandType.Text;
          sqlCommand.ExecuteNonQuery();
        }
      }
    }

    ///<summary>
    ///Executes SQL split into batches on GO lines.
    ///</summary>
    ///<param name="strSql">SQL to be executed.</param>
    public void ExecuteSql(string strSql)
    {
      ReopenConnectionIfClosed();
      string[] arrayAdhoc;
      Regex reg = new Regex(@"^GO\b", RegexOptions.Multiline | RegexOptions.IgnoreCase);

      arrayAdhoc = reg.Split(strSql);
      SqlCommand sqlCommand = new SqlCommand();
      sqlCommand.Connection = sqlConnDatabase;

      foreach (string sql in arrayAdhoc)
      {
        if (sql.Length > 0)
        {
          sqlCommand.CommandText = sql;
          sqlCommand.CommandType = CommandType.Text;
          try
          {
            sqlCommand.ExecuteNonQuery();
          }
          catch (Exception)
          {
            // Batches before the failing one stay executed. The message does not say which batch
            // failed or why.
            throw new Exception("Failed to execute internal. (ExecuteSql)");
          }
        }
      }
    }

    /// <summary>
    /// Delete a database's files given its directory and name.
    /// </summary>
    /// <param name="DatabasePath">Path of the database's files.</param>
    /// <param name="DatabaseName">Name of the database.</param>
    public void DeleteDatabaseFiles(string DatabasePath, string DatabaseName)
    {
      string DirectoryPath, FileNameMdf, FileNameLdf;

      // Everything from the last separator on is dropped, so "C:\Data\Db.mdf" gives "C:\Data". A
      // path with no separator makes Substring throw.
      DirectoryPath = DatabasePath.Substring(0, DatabasePath.LastIndexOf(Path.DirectorySeparatorChar));

      FileNameMdf = DirectoryPath + Path.DirectorySeparatorChar + DatabaseName + ".mdf";
      // The log file is expected to be named "<name>_log.ldf" beside the data file.
      FileNameLdf = DirectoryPath + Path.DirectorySeparatorChar + DatabaseName + "_log.ldf";

      FileInfo FileToDeleteMDF = new FileInfo(FileNameMdf);
      // FileInfo.Delete does not throw for a missing file, so either file may already be gone.
      FileToDeleteMDF.Delete();

      FileInfo FileToDeleteLDF = new FileInfo(FileNameLdf);
      FileToDeleteLDF.Delete();
    }

    /// <summary>
    /// Starts a service.
    /// </summary>
    /// <param name="strServiceName">Name of the service to start.</param>
    /// <returns>True if the service is successfully started.</returns>
    public bool StartService(string strServiceName)
    {
      try
      {
        using (ServiceController service = new ServiceController(strServiceName, System.Environment.MachineName))
        {
          // An already running service skips the wait and returns true.
          if (service.Status != ServiceControllerStatus.Running)
          {
            if (service.Status == ServiceControllerStatus.Stopped)
            {
              service.Start();
            }
            else if (service.Status == ServiceControllerStatus.Paused)
            {
              service.Continue();
            }

            // This also covers services already starting. WaitForStatus throws after 80 seconds,
            // and that is rethrown below as the generic message. Every path returns true or
            // throws.
            service.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 0, 80, 0));
            return true;
          }
        }
      }
      catch (Exception)
      {
        throw new Exception("Failed to start service. (Start Service)");
      }

      return true;
    }

    #endregion

  }
}

// Part of the SQL Server stand-in (see Program.cs): the listener and the catalog in master.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// A database known to master.sysdatabases.
    /// </summary>
    public class DatabaseInfo
    {
        public string Name;
        public int Id;
        public string FileName;
        public bool Offline;
    }

    /// <summary>
    /// Listens on 127.0.0.1 and keeps the catalog: sysdatabases and sysprocesses in master.mdf,
    /// one SQLite file a database in the data folder.
    /// </summary>
    public class Server
    {
        static readonly string[] s_SystemDatabases = { "master", "tempdb", "model", "msdb" };

        TcpListener m_Listener;
        UdpClient m_Browser;
        string m_DataFolder;
        string m_Instance;
        SqliteConnection m_Master;
        Dictionary<int, Session> m_Sessions = new Dictionary<int, Session>();
        /// <summary>
        /// Spids only count upwards and are not handed out again after a session ends, whereas SQL
        /// Server reuses the ids of closed sessions.
        /// </summary>
        int m_NextSpid = 51;
        object m_Lock = new object();

        public Server(int port, string dataFolder)
            : this(port, dataFolder, "SQLEXPRESS")
        {
        }

        public Server(int port, string dataFolder, string instance)
        {
            m_Instance = instance;
            m_DataFolder = Path.GetFullPath(dataFolder);
            m_Listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port
        {
            get { return ((IPEndPoint)m_Listener.LocalEndpoint).Port; }
        }

        public string DataFolder
        {
            get { return m_DataFolder; }
        }

        public string MasterFile
        {
            get { return Path.Combine(m_DataFolder, "master.mdf"); }
        }

        public void Start()
        {
            Directory.CreateDirectory(m_DataFolder);
            m_Master = Open(MasterFile);
            Run(m_Master, "CREATE TABLE IF NOT EXISTS sysdatabases (name nvarchar, dbid int, filename nvarchar, offline bit)", null);
            Run(m_Master, "CREATE TABLE IF NOT EXISTS sysprocesses (spid int, dbid int)", null);
            Run(m_Master, "DELETE FROM sysprocesses", null);
            // db_name(dbid) reads this view, whose column names cannot hide the caller's dbid.
            Run(m_Master, "CREATE VIEW IF NOT EXISTS sysdatabasenames AS SELECT dbid AS named_dbid, name AS named_name FROM sysdatabases", null);
            foreach (string name in s_SystemDatabases)
            {
                if (FindDatabase(name) == null)
                {
                    CreateDatabase(name);
                }
            }
            m_Listener.Start();
            Thread accept = new Thread(AcceptLoop);
            accept.IsBackground = true;
            accept.Start();
            StartBrowser();
        }

        /// <summary>
        /// Answers the SQL Server Browser's instance query (UDP 1434 on 127.0.0.1) with this
        /// instance's name and TCP port, so that 127.0.0.1\INSTANCE connects. Another program
        /// holding the port leaves named instances unanswered.
        /// </summary>
        void StartBrowser()
        {
            try
            {
                m_Browser = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
            }
            catch (SocketException ex)
            {
                Console.Error.WriteLine("SQL Server stand-in: no instance lookups, UDP 1434 is taken (" + ex.Message + ")");
                return;
            }
            Thread browser = new Thread(() =>
            {
                while (true)
                {
                    IPEndPoint client = new IPEndPoint(IPAddress.Any, 0);
                    byte[] request;
                    try
                    {
                        request = m_Browser.Receive(ref client);
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    string asked = request.Length > 1 ? Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0') : string.Empty;
                    if ((request[0] == 0x04 && !asked.Equals(m_Instance, StringComparison.OrdinalIgnoreCase)) || (request[0] != 0x02 && request[0] != 0x03 && request[0] != 0x04))
                    {
                        continue;
                    }
                    // Every answer carries the same fixed version string, whereas the SQL Server
                    // Browser reports each instance's actual version.
                    byte[] text = Encoding.ASCII.GetBytes("ServerName;" + Environment.MachineName + ";InstanceName;" + m_Instance + ";IsClustered;No;Version;11.0.3000.0;tcp;" + Port + ";;");
                    byte[] answer = new byte[text.Length + 3];
                    answer[0] = 0x05;
                    answer[1] = (byte)text.Length;
                    answer[2] = (byte)(text.Length >> 8);
                    Array.Copy(text, 0, answer, 3, text.Length);
                    m_Browser.Send(answer, answer.Length, client);
                }
            });
            browser.IsBackground = true;
            browser.Start();
        }

        public void Stop()
        {
            m_Listener.Stop();
            if (m_Browser != null)
            {
                m_Browser.Close();
            }
            List<Session> sessions;
            lock (m_Lock)
            {
                sessions = new List<Session>(m_Sessions.Values);
            }
            foreach (Session session in sessions)
            {
                session.Close();
            }
            lock (m_Lock)
            {
                m_Master.Close();
            }
        }

        void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = m_Listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                Session session = new Session(this, client);
                Thread thread = new Thread(session.Run);
                thread.IsBackground = true;
                thread.Start();
            }
        }

        /// <summary>Opens a SQLite file, waiting on locks held by other sessions.</summary>
        public static SqliteConnection Open(string file)
        {
            SqliteConnection connection = new SqliteConnection("Data Source=" + file);
            connection.Open();
            // A lock held by another connection is waited on for at most 10 seconds before the
            // statement fails, whereas SQL Server by default waits on locks without a limit.
            Run(connection, "PRAGMA busy_timeout = 10000", null);
            return connection;
        }

        public static int Run(SqliteConnection connection, string sql, Dictionary<string, object> parameters)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                if (parameters != null)
                {
                    foreach (KeyValuePair<string, object> parameter in parameters)
                    {
                        command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                    }
                }
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>Parameters for Run, given as name, value, name, value...</summary>
        public static Dictionary<string, object> Values(params object[] pairs)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                values[(string)pairs[i]] = pairs[i + 1];
            }
            return values;
        }

        public DatabaseInfo FindDatabase(string name)
        {
            lock (m_Lock)
            {
                using (SqliteCommand command = m_Master.CreateCommand())
                {
                    command.CommandText = "SELECT name, dbid, filename, offline FROM sysdatabases WHERE name = @name COLLATE NOCASE";
                    command.Parameters.AddWithValue("@name", name ?? string.Empty);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        if (!reader.Read())
                        {
                            return null;
                        }
                        DatabaseInfo info = new DatabaseInfo();
                        info.Name = reader.GetString(0);
                        info.Id = Convert.ToInt32(reader.GetValue(1));
                        info.FileName = reader.GetString(2);
                        info.Offline = Convert.ToBoolean(reader.GetValue(3));
                        return info;
                    }
                }
            }
        }

        /// <summary>Makes name.mdf (an empty SQLite database) and name_log.ldf, and lists them.</summary>
        public DatabaseInfo CreateDatabase(string name)
        {
            lock (m_Lock)
            {
                if (FindDatabase(name) != null)
                {
                    throw new InvalidOperationException("Database '" + name + "' already exists. Choose a different database name.");
                }
                string file = Path.Combine(m_DataFolder, name + ".mdf");
                if (name != "master")
                {
                    Open(file).Close();
                }
                // The log file is created empty, whereas a SQL Server log file holds the
                // transaction log.
                File.WriteAllBytes(Path.Combine(m_DataFolder, name + "_log.ldf"), new byte[0]);
                Run(m_Master, "INSERT INTO sysdatabases (name, dbid, filename, offline) SELECT @name, COALESCE(MAX(dbid), 0) + 1, @file, 0 FROM sysdatabases",
                    Values("@name", name, "@file", file));
                return FindDatabase(name);
            }
        }

        /// <summary>Sets or clears a database's offline flag.</summary>
        public void SetOffline(DatabaseInfo database, bool offline)
        {
            lock (m_Lock)
            {
                Run(m_Master, "UPDATE sysdatabases SET offline = @offline WHERE dbid = @dbid", Values("@offline", offline, "@dbid", database.Id));
            }
        }

        /// <summary>Takes a database out of sysdatabases and leaves its files.</summary>
        public void Detach(DatabaseInfo database, int bySpid)
        {
            lock (m_Lock)
            {
                RefuseWhileInUse(database, bySpid, "detach");
                Run(m_Master, "DELETE FROM sysdatabases WHERE dbid = @dbid", Values("@dbid", database.Id));
            }
        }

        /// <summary>Writes a database file's bytes under a name, over the database of that name or as a new one.</summary>
        public void Restore(string name, byte[] data, int bySpid)
        {
            lock (m_Lock)
            {
                DatabaseInfo database = FindDatabase(name);
                if (database != null)
                {
                    RefuseWhileInUse(database, bySpid, "restore");
                }
                else
                {
                    database = CreateDatabase(name);
                }
                File.WriteAllBytes(database.FileName, data);
            }
        }

        void RefuseWhileInUse(DatabaseInfo database, int bySpid, string action)
        {
            // Every system database is refused here, while SQL Server lets msdb and model be
            // restored, and master too in single-user mode.
            if (Array.IndexOf(s_SystemDatabases, database.Name.ToLowerInvariant()) >= 0)
            {
                throw new InvalidOperationException("Cannot " + action + " the " + database.Name + " database.");
            }
            foreach (KeyValuePair<int, Session> session in m_Sessions)
            {
                if (session.Key != bySpid && session.Value.Database != null && session.Value.Database.Id == database.Id)
                {
                    throw new InvalidOperationException("Cannot " + action + " the database '" + database.Name + "' because it is currently in use.");
                }
            }
        }

        /// <summary>Ends another live session: its socket is closed.</summary>
        public void Kill(int spid, int bySpid)
        {
            Session session;
            lock (m_Lock)
            {
                if (spid == bySpid)
                {
                    throw new InvalidOperationException("Cannot use KILL to kill your own process.");
                }
                if (!m_Sessions.TryGetValue(spid, out session))
                {
                    throw new InvalidOperationException("Process ID " + spid + " is not an active process ID.");
                }
            }
            session.Close();
        }

        /// <summary>Gives a logged-in session its spid and lists it in sysprocesses.</summary>
        public int RegisterSession(Session session, DatabaseInfo database)
        {
            lock (m_Lock)
            {
                int spid = m_NextSpid++;
                m_Sessions[spid] = session;
                Run(m_Master, "INSERT INTO sysprocesses (spid, dbid) VALUES (@spid, @dbid)", Values("@spid", spid, "@dbid", database.Id));
                return spid;
            }
        }

        public void SessionDatabaseChanged(int spid, DatabaseInfo database)
        {
            lock (m_Lock)
            {
                Run(m_Master, "UPDATE sysprocesses SET dbid = @dbid WHERE spid = @spid", Values("@spid", spid, "@dbid", database.Id));
            }
        }

        public void EndSession(int spid)
        {
            lock (m_Lock)
            {
                if (m_Sessions.Remove(spid))
                {
                    Run(m_Master, "DELETE FROM sysprocesses WHERE spid = @spid", Values("@spid", spid));
                }
            }
        }
    }
}

// Part of the SQL Server stand-in (see Program.cs): the listener and the catalog in master.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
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
        string m_DataFolder;
        SqliteConnection m_Master;
        Dictionary<int, Session> m_Sessions = new Dictionary<int, Session>();
        int m_NextSpid = 51;
        object m_Lock = new object();

        public Server(int port, string dataFolder)
        {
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
        }

        public void Stop()
        {
            m_Listener.Stop();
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

        static Dictionary<string, object> Values(params object[] pairs)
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
                File.WriteAllBytes(Path.Combine(m_DataFolder, name + "_log.ldf"), new byte[0]);
                Run(m_Master, "INSERT INTO sysdatabases (name, dbid, filename, offline) SELECT @name, COALESCE(MAX(dbid), 0) + 1, @file, 0 FROM sysdatabases",
                    Values("@name", name, "@file", file));
                return FindDatabase(name);
            }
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

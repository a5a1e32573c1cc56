// Part of the SQL Server stand-in (see Program.cs): one client connection speaking TDS 7.4.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// One connection: pre-login, login, then SQL batches and RPC requests run on the session's
    /// own SQLite connection to its database, with master attached.
    /// </summary>
    public class Session
    {
        const int HeaderSize = 8;

        Server m_Server;
        TcpClient m_Client;
        NetworkStream m_Stream;
        int m_PacketSize = 4096;
        int m_Spid;
        DatabaseInfo m_LoginDatabase;
        DatabaseInfo m_Database;
        SqliteConnection m_Connection;
        long? m_LastIdentity;

        public Session(Server server, TcpClient client)
        {
            m_Server = server;
            m_Client = client;
            m_Stream = client.GetStream();
        }

        public Server Server
        {
            get { return m_Server; }
        }

        public int Spid
        {
            get { return m_Spid; }
        }

        public DatabaseInfo Database
        {
            get { return m_Database; }
        }

        public SqliteConnection Connection
        {
            get { return m_Connection; }
        }

        /// <summary>The rowid of the session's last insert, in any table and scope; null before any.</summary>
        public long? LastIdentity
        {
            get { return m_LastIdentity; }
        }

        public void Run()
        {
            try
            {
                byte type, status;
                byte[] payload;
                while (ReadMessage(out type, out status, out payload))
                {
                    switch (type)
                    {
                        // The client's PRELOGIN options are not read, so the same reply goes back
                        // whatever encryption or instance the client asks for, unlike a real
                        // server, which answers from the client's options.
                        case 0x12: PreLogin(); break;
                        case 0x10:
                            if (!Login(payload)) return;
                            break;
                        case 0x01: Batch(payload, status); break;
                        case 0x03: Rpc(payload, status); break;
                        case 0x06:
                            TdsWriter attention = new TdsWriter();
                            attention.Done(0xFD, TdsWriter.DoneAttention, 0, 0);
                            Send(attention);
                            break;
                        default:
                            TdsWriter other = new TdsWriter();
                            other.Done(0xFD, 0, 0, 0);
                            Send(other);
                            break;
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                Close();
            }
        }

        /// <summary>Ends the session: its socket is closed and it leaves sysprocesses.</summary>
        public void Close()
        {
            try
            {
                m_Client.Close();
                if (m_Connection != null)
                {
                    m_Connection.Close();
                }
                if (m_Spid != 0)
                {
                    m_Server.EndSession(m_Spid);
                }
            }
            catch (Exception)
            {
            }
        }

        bool ReadMessage(out byte type, out byte status, out byte[] payload)
        {
            MemoryStream data = new MemoryStream();
            type = 0;
            status = 0;
            bool first = true;
            while (true)
            {
                byte[] header = ReadExactly(HeaderSize);
                if (header == null)
                {
                    payload = null;
                    return false;
                }
                if (first)
                {
                    type = header[0];
                    status = header[1];
                    first = false;
                }
                int length = (header[2] << 8) | header[3];
                byte[] body = ReadExactly(length - HeaderSize);
                if (body == null)
                {
                    payload = null;
                    return false;
                }
                data.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                {
                    payload = data.ToArray();
                    return true;
                }
            }
        }

        byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = m_Stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    return null;
                }
                read += n;
            }
            return buffer;
        }

        /// <summary>Sends a response message, split into packets of the agreed size.</summary>
        void Send(TdsWriter writer)
        {
            byte[] data = writer.ToArray();
            int chunk = m_PacketSize - HeaderSize;
            int offset = 0;
            byte packetId = 1;
            MemoryStream output = new MemoryStream();
            do
            {
                int length = Math.Min(chunk, data.Length - offset);
                bool last = offset + length >= data.Length;
                output.WriteByte(0x04);
                output.WriteByte((byte)(last ? 0x01 : 0x00));
                output.WriteByte((byte)((length + HeaderSize) >> 8));
                output.WriteByte((byte)(length + HeaderSize));
                output.WriteByte((byte)(m_Spid >> 8));
                output.WriteByte((byte)m_Spid);
                output.WriteByte(packetId++);
                output.WriteByte(0);
                output.Write(data, offset, length);
                offset += length;
            }
            while (offset < data.Length);
            byte[] packets = output.ToArray();
            m_Stream.Write(packets, 0, packets.Length);
        }

        /// <summary>Answers PRELOGIN: version 11.0, no encryption, instance accepted, no MARS.</summary>
        void PreLogin()
        {
            byte[][] options = { new byte[] { 11, 0, 0x0B, 0xB8, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[0], new byte[] { 0x00 } };
            TdsWriter writer = new TdsWriter();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                writer.Byte(i);
                writer.Byte(offset >> 8);
                writer.Byte(offset);
                writer.Byte(options[i].Length >> 8);
                writer.Byte(options[i].Length);
                offset += options[i].Length;
            }
            writer.Byte(0xFF);
            foreach (byte[] option in options)
            {
                writer.Bytes(option);
            }
            Send(writer);
        }

        /// <summary>LOGIN7: any user and password; the database named in the login, or master.</summary>
        bool Login(byte[] payload)
        {
            m_PacketSize = Math.Max(512, Math.Min(32767, BitConverter.ToInt32(payload, 8)));
            int databaseOffset = BitConverter.ToUInt16(payload, 68);
            int databaseLength = BitConverter.ToUInt16(payload, 70);
            string name = Encoding.Unicode.GetString(payload, databaseOffset, databaseLength * 2);
            if (name.Length == 0)
            {
                name = "master";
            }

            TdsWriter writer = new TdsWriter();
            DatabaseInfo database = m_Server.FindDatabase(name);
            string refusal = database == null ? "Cannot open database \"" + name + "\" requested by the login. The login failed."
                : database.Offline ? "Database '" + database.Name + "' cannot be opened because it is offline." : null;
            if (refusal != null)
            {
                writer.Error(4060, 14, refusal);
                writer.Done(0xFD, TdsWriter.DoneError, 0, 0);
                Send(writer);
                return false;
            }

            UseDatabase(database);
            m_LoginDatabase = database;
            m_Spid = m_Server.RegisterSession(this, database);
            writer.EnvChange(1, database.Name, "master");
            writer.EnvChangeBytes(7, TdsWriter.Collation);
            writer.Token(0xAD, t =>
            {
                t.Byte(1);
                // These version bytes are fixed, whatever TDS version the client's LOGIN7 names,
                // where a real server answers with the version both sides agree on.
                t.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                t.BVarChar("Microsoft SQL Server");
                t.Bytes(new byte[] { 11, 0, 0x0B, 0xB8 });
            });
            writer.EnvChange(4, m_PacketSize.ToString(), "4096");
            writer.Done(0xFD, 0, 0, 0);
            Send(writer);
            return true;
        }

        /// <summary>Opens the database's file as the session's connection, with master attached.</summary>
        public void UseDatabase(DatabaseInfo database)
        {
            SqliteConnection connection = Server.Open(database.FileName);
            Server.Run(connection, "ATTACH DATABASE @file AS master", Server.Values("@file", m_Server.MasterFile));
            connection.Update += (sender, e) =>
            {
                if (e.Event == UpdateEventType.Insert)
                {
                    m_LastIdentity = e.RowId;
                }
            };
            if (m_Connection != null)
            {
                m_Connection.Close();
            }
            m_Connection = connection;
            m_Database = database;
            if (m_Spid != 0)
            {
                m_Server.SessionDatabaseChanged(m_Spid, database);
            }
        }

        /// <summary>A packet with the reset-connection flag puts the session back on its login database.</summary>
        void ResetIfAsked(byte status, TdsWriter writer)
        {
            if ((status & 0x18) == 0)
            {
                return;
            }
            // Only the current database is put back, and other session state such as the last
            // identity or SET options is kept, whereas a real server resets all of it on this
            // flag.
            writer.Token(0xE3, t => { t.Byte(18); t.Byte(0); t.Byte(0); });
            if (m_Database.Id != m_LoginDatabase.Id)
            {
                string previous = m_Database.Name;
                UseDatabase(m_LoginDatabase);
                writer.EnvChange(1, m_LoginDatabase.Name, previous);
            }
        }

        void Batch(byte[] payload, byte status)
        {
            TdsWriter writer = new TdsWriter();
            ResetIfAsked(status, writer);
            TdsReader reader = new TdsReader(payload, 0);
            reader.SkipAllHeaders();
            string sql = Encoding.Unicode.GetString(payload, reader.Position, payload.Length - reader.Position);
            new Engine(this, writer, false).Execute(sql, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
            writer.Done(0xFD, 0, 0, 0);
            Send(writer);
        }

        void Rpc(byte[] payload, byte status)
        {
            TdsWriter writer = new TdsWriter();
            ResetIfAsked(status, writer);
            TdsReader reader = new TdsReader(payload, 0);
            reader.SkipAllHeaders();
            while (!reader.AtEnd)
            {
                string procedure;
                int nameLength = reader.UInt16();
                if (nameLength == 0xFFFF)
                {
                    int id = reader.UInt16();
                    // Only procedure id 10 gets its name; any other id becomes a made-up name
                    // passed on as a procedure call, while a real server also runs the other
                    // well-known ids such as sp_prepare and sp_execute.
                    procedure = id == 10 ? "sp_executesql" : "procedure " + id;
                }
                else
                {
                    procedure = reader.Unicode(nameLength);
                }
                // The RPC option flags are skipped, so options such as no-metadata have no effect
                // in this stub.
                reader.UInt16();

                List<object> positional = new List<object>();
                Dictionary<string, object> named = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                while (!reader.AtEnd && reader.Peek() != 0xFF && reader.Peek() != 0x80)
                {
                    string name = reader.BVarChar();
                    // The parameter status byte is dropped, so output parameters are never sent
                    // back in RETURNVALUE tokens as a real server sends them.
                    reader.Byte();
                    object value = reader.TypedValue();
                    if (name.Length == 0)
                    {
                        positional.Add(value);
                    }
                    else
                    {
                        named[name.StartsWith("@") ? name : "@" + name] = value;
                    }
                }
                if (!reader.AtEnd)
                {
                    reader.Byte();
                }

                Engine engine = new Engine(this, writer, true);
                bool succeeded;
                if (procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                {
                    string sql = positional.Count > 0 ? (string)positional[0] : (string)named["@stmt"];
                    succeeded = engine.Execute(sql, named);
                }
                else
                {
                    succeeded = engine.CallProcedure(procedure, named);
                }
                writer.Byte(0x79);
                writer.Int32(succeeded ? 0 : 1);
                writer.Done(0xFE, (ushort)((succeeded ? 0 : TdsWriter.DoneError) | (reader.AtEnd ? 0 : TdsWriter.DoneMore)), 0, 0);
            }
            Send(writer);
        }
    }
}

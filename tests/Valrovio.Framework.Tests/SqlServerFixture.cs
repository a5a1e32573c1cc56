/*
 * Starts one database server for the tests in the SqlServer collection and hands out connection
 * strings, per-test databases and one-shot queries against it. Server.Start has to run before
 * Address is built, because the port is read from the started server. Every helper opens and
 * closes its own connection, and Dispose stops the server when xUnit disposes the collection
 * fixture.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using SqlServerStandIn;
using Xunit;

namespace Valrovio.Framework.Tests
{
    /// <summary>
    /// Runs the SQL Server stand-in in-process on a free port of 127.0.0.1, with a fresh data folder.
    /// </summary>
    public class SqlServerFixture : IDisposable
    {
        public readonly Server Server;
        /// <summary>
        /// Host and port in Data Source form, separated by a comma.
        /// </summary>
        public readonly string Address;

        public SqlServerFixture()
        {
            // Port 0 is passed in, and the real port is read back from Server.Port after Start.
            Server = new Server(0, Path.Combine(Path.GetTempPath(), "sqlstandin-" + Guid.NewGuid().ToString("N")));
            Server.Start();
            Address = "127.0.0.1," + Server.Port;
        }

        public string ConnectionString(string database)
        {
            // Pooling=false makes every disposed connection end its server session, which the
            // session counts and detach checks rely on; the five-second timeout limits how long a
            // failed connect takes.
            return "Data Source=" + Address + ";Initial Catalog=" + database + ";User ID=app;Password=secret;Connect Timeout=5;Pooling=false";
        }

        /// <summary>Makes a database of its own for a test, with the configuration table and a table of items.</summary>
        public string NewDatabase()
        {
            // Twelve characters: db plus ten hex digits, so the name starts with a letter and
            // needs no quoting in the CREATE statement.
            string name = "db" + Guid.NewGuid().ToString("N").Substring(0, 10);
            Run("master", "CREATE DATABASE " + name);
            // Seeds exactly three rows, which the backup tests count on.
            Run(name, "CREATE TABLE configuration (configuration_configurationkey nvarchar(100), configuration_configurationvalue nvarchar(max));"
                + "CREATE TABLE items (id int IDENTITY(1,1) PRIMARY KEY, name nvarchar(50), qty int, price float);"
                + "INSERT INTO items (name, qty, price) VALUES ('apple', 3, 0.5);"
                + "INSERT INTO items (name, qty, price) VALUES ('pear', 5, 0.75);"
                + "INSERT INTO items (name, qty, price) VALUES ('plum', 0, NULL)");
            return name;
        }

        public object Run(string database, string sql)
        {
            using (SqlConnection connection = new SqlConnection(ConnectionString(database)))
            {
                connection.Open();
                // Returns the first column of the first row, or null when the batch returns no
                // rows, as the CREATE and INSERT batches here do.
                return new SqlCommand(sql, connection).ExecuteScalar();
            }
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    /// <summary>
    /// Ties the name SqlServer to the fixture, so xUnit creates one SqlServerFixture for all
    /// classes marked with that collection and disposes it after them.
    /// </summary>
    [CollectionDefinition("SqlServer")]
    public class SqlServerCollection : ICollectionFixture<SqlServerFixture>
    {
    }
}

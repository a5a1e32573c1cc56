/*
 * Runs the database maintenance, backup, restore, user and settings classes against the SQL Server
 * that the shared SqlServerFixture serves on 127.0.0.1. Each test makes its own database through
 * NewDatabase, which seeds three rows in items and an empty configuration table, so names and row
 * counts don't clash between tests. Most calls go through one DBMaintenance bound to master.
 * Sessions opened with Open must be disposed, and because the fixture turns pooling off, disposing
 * really ends the session; the session counts and the detach check depend on that.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using Valrovio.Framework.Configuration;
using Valrovio.Framework.Database;
using Xunit;

namespace Valrovio.Framework.Tests
{
    /// <summary>
    /// Joins the xUnit collection defined by SqlServerCollection, so this class shares one
    /// SqlServerFixture with the other classes in that collection and doesn't run its tests in
    /// parallel with theirs.
    /// </summary>
    [Collection("SqlServer")]
    public class ServerJobsTests
    {
        readonly SqlServerFixture m_Sql;
        /// <summary>
        /// Works through master, so killing, detaching or taking a test database offline isn't done
        /// from a session inside that database.
        /// </summary>
        readonly DBMaintenance m_Maintenance;

        public ServerJobsTests(SqlServerFixture sql)
        {
            m_Sql = sql;
            m_Maintenance = new DBMaintenance(sql.ConnectionString("master"));
        }

        /// <summary>
        /// Returns an open connection that the caller owns and must dispose; with pooling off,
        /// disposing ends the server session at once.
        /// </summary>
        SqlConnection Open(string database)
        {
            SqlConnection connection = new SqlConnection(m_Sql.ConnectionString(database));
            connection.Open();
            return connection;
        }

        [Fact]
        public void KillProcesses_EndsTheDatabasesSessions()
        {
            string database = m_Sql.NewDatabase();
            using (SqlConnection first = Open(database))
            using (SqlConnection second = Open(database))
            {
                // Both connections show up as sessions of this database; KillProcesses ends them
                // even though the client objects are not yet disposed.
                Assert.Equal(2, m_Maintenance.GetConnectedProcessCount(database));
                m_Maintenance.KillProcesses(database);
                Assert.Equal(0, m_Maintenance.GetConnectedProcessCount(database));
                // The client object still looks open after its session was killed, so its next
                // command fails; ThrowsAny accepts any exception type.
                Assert.ThrowsAny<Exception>(() => new SqlCommand("SELECT COUNT(*) FROM items", first).ExecuteScalar());
            }
            // Once the using block has disposed both connections, the call with a null name still
            // reports zero sessions.
            Assert.Equal(0, m_Maintenance.GetConnectedProcessCount(null));

            // From a connection to the database itself: its own session is spared, the others end.
            using (SqlConnection other = Open(database))
            {
                // Here the call itself runs inside the database, so ending every session would cut
                // off its own connection; only 'other' is expected to fail afterwards.
                new DBMaintenance(m_Sql.ConnectionString(database)).KillProcesses(database);
                Assert.ThrowsAny<Exception>(() => new SqlCommand("SELECT COUNT(*) FROM items", other).ExecuteScalar());
            }
        }

        [Fact]
        public void TakeOfflineAndPutOnline()
        {
            string database = m_Sql.NewDatabase();
            m_Maintenance.TakeOffline(database);
            // While the database is offline, VerifyDBConnection reports false instead of throwing,
            // and after PutOnline the same connection string works again.
            Assert.False(DBDiagnostics.VerifyDBConnection(m_Sql.ConnectionString(database)));
            m_Maintenance.PutOnline(database);
            Assert.True(DBDiagnostics.VerifyDBConnection(m_Sql.ConnectionString(database)));
            // An unknown database name comes out as the server's SqlException, not as a wrapped
            // exception.
            Assert.Throws<SqlException>(() => m_Maintenance.TakeOffline("nosuchdb"));
        }

        [Fact]
        public void DetachThenDeleteFiles()
        {
            string database = m_Sql.NewDatabase();
            // The data file is expected in the server's data folder under the database name; the
            // log file checked below uses the same name plus _log.ldf.
            string mdf = Path.Combine(m_Sql.Server.DataFolder, database + ".mdf");
            Assert.True(m_Maintenance.DatabaseExists(database));
            using (Open(database))
            {
                // While a session is open inside the database, detaching fails with a SqlException
                // and the database stays in place for the detach after the using block.
                Assert.Throws<SqlException>(() => m_Maintenance.DetachDatabase(database));
            }

            m_Maintenance.DetachDatabase(database);
            Assert.False(m_Maintenance.DatabaseExists(database));
            // Detaching removes the database from the server but leaves its files on disk;
            // DeleteDatabaseFiles then removes both the .mdf and the _log.ldf.
            Assert.True(File.Exists(mdf));
            new DatabaseHelper(m_Sql.ConnectionString("master")).DeleteDatabaseFiles(mdf, database);
            Assert.False(File.Exists(mdf));
            Assert.False(File.Exists(Path.Combine(m_Sql.Server.DataFolder, database + "_log.ldf")));

            // Nothing listens on the free port, and the two-second timeout keeps the failed open
            // short. Assert.Throws<Exception> demands exactly Exception, so the failure must come
            // wrapped, with the action name in parentheses.
            Exception failure = Assert.Throws<Exception>(() => new DBMaintenance("Data Source=127.0.0.1," + NetworkTests.FreePort() + ";Connect Timeout=2").DatabaseExists("master"));
            Assert.Equal("Failed to open connection to server. (Database Exists)", failure.Message);
        }

        [Fact]
        public void SystemAndUserDatabaseLists()
        {
            string first = m_Sql.NewDatabase();
            string second = m_Sql.NewDatabase();

            // SystemDatabasesCollection also lists user databases, as the test database's presence
            // shows, while the user list leaves out system ones such as tempdb.
            Assert.Contains("master", m_Maintenance.SystemDatabasesCollection());
            Assert.Contains(first, m_Maintenance.SystemDatabasesCollection());
            // The optional argument is a LIKE pattern: 'ms%' matches only msdb, and further down
            // 'm%' matches no user database because test names start with 'db'.
            Assert.Equal(new[] { "msdb" }, m_Maintenance.SystemDatabasesCollection("ms%"));
            Assert.Single(m_Maintenance.SystemDatabases(first).Rows);
            Assert.DoesNotContain("tempdb", m_Maintenance.UserDatabasesCollection());
            Assert.Contains(second, m_Maintenance.UserDatabasesCollection());
            Assert.Empty(m_Maintenance.UserDatabasesCollection("m%"));
            // Replaces the ninth character of the name with %, so only a wildcard match finds it,
            // and only this database fits. For example, db0123456789 gives db012345%789.
            Assert.Equal(new[] { second }, m_Maintenance.UserDatabasesCollection(second.Substring(0, 8) + "%" + second.Substring(9)));
            // The full list is the user list plus four more databases.
            Assert.Equal(m_Maintenance.UserDatabases().Rows.Count + 4, m_Maintenance.SystemDatabases().Rows.Count);
            // A pattern holding a single quote gives an empty table rather than an error, so the
            // quote is matched as part of the pattern.
            Assert.Empty(m_Maintenance.UserDatabases("it's%").Rows);
        }

        [Fact]
        public void BackupAndRestore_WithAndWithoutMediaPassword()
        {
            string database = m_Sql.NewDatabase();
            string master = m_Sql.ConnectionString("master");
            string plain = Path.Combine(m_Sql.Server.DataFolder, database + ".bak");
            string locked = Path.Combine(m_Sql.Server.DataFolder, database + "-locked.bak");

            // Both backups are taken before the extra insert, so each holds the three seeded rows;
            // the second is protected with a media password.
            new BackupDatabase().Backup(master, plain, database);
            new BackupDatabase().Backup(master, locked, database, "pa55");
            m_Sql.Run(database, "INSERT INTO items (name, qty) VALUES ('late', 1)");
            // Run returns ExecuteScalar's boxed count: the three seeded rows plus the one just
            // inserted.
            Assert.Equal(4, m_Sql.Run(database, "SELECT COUNT(*) FROM items"));

            // Restoring the plain backup over the existing database replaces its contents, which
            // drops the late row.
            new RestoreDatabase().Restore(master, plain, database);
            Assert.Equal(3, m_Sql.Run(database, "SELECT COUNT(*) FROM items"));

            string copy = database + "copy";
            // The protected backup refuses a wrong or a missing password with a SqlException; only
            // the matching one restores it, here under a new name.
            Assert.Throws<SqlException>(() => new RestoreDatabase().Restore(master, locked, copy, "wrong"));
            Assert.Throws<SqlException>(() => new RestoreDatabase().Restore(master, locked, copy));
            new RestoreDatabase().Restore(master, locked, copy, "pa55");
            Assert.True(m_Maintenance.DatabaseExists(copy));
            Assert.Equal(3, m_Sql.Run(copy, "SELECT COUNT(*) FROM items"));

            // A missing backup file and an unknown source database both come out as SqlException.
            Assert.Throws<SqlException>(() => new RestoreDatabase().Restore(master, plain + ".missing", database));
            Assert.Throws<SqlException>(() => new BackupDatabase().Backup(master, plain, "nosuchdb"));
        }

        [Fact]
        public void UsersAndRoles()
        {
            using (DatabaseHelper helper = new DatabaseHelper(m_Sql.ConnectionString(m_Sql.NewDatabase())))
            {
                // The user name holds a closing bracket, which has to come through intact when it
                // is put into T-SQL; adding the user, granting db_datareader and dropping the user
                // all work with it.
                helper.AddUser("report]er", "reporting");
                helper.AddRoleMember("report]er", "db_datareader");
                // Adding the same user twice fails with a plain Exception; matching on a prefix
                // leaves room for detail after the action name.
                Assert.StartsWith("Failed to access server. (Add User Not Logged)", Assert.Throws<Exception>(() => helper.AddUser("report]er", "reporting")).Message);
                helper.DropUser("report]er");
                // Once the user is gone, both dropping it again and adding it to a role fail.
                Assert.StartsWith("Failed to drop user.", Assert.Throws<Exception>(() => helper.DropUser("report]er")).Message);
                Assert.StartsWith("Failed to access server. (Add Role Member)", Assert.Throws<Exception>(() => helper.AddRoleMember("report]er", "db_datareader")).Message);
            }
        }

        [Fact]
        public void DBAppSettings_ByServerAndInstanceName()
        {
            string database = m_Sql.NewDatabase();
            // Built from a server address, instance name, database, user and password instead of a
            // connection string. The value it saves is read back through an object built from the
            // fixture's connection string, so both reach the same configuration table.
            DBAppSettings settings = new DBAppSettings("127.0.0.1", "SQLEXPRESS", database, "app", "secret");
            Assert.True(settings.SaveSetting("Region", "north"));
            Assert.Equal("north", new DBAppSettings(m_Sql.ConnectionString(database)).GetSetting("Region", ""));
        }
    }
}

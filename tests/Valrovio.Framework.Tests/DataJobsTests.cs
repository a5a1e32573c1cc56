/*
 * Integration tests for the framework's SQL Server classes: DBAppSettings, DatabaseLicensing,
 * DBDiagnostics, DatabaseHelper, Lookup and Execute. They run against a server fixture shared
 * through the "SqlServer" xUnit collection. Most tests call NewDatabase for an isolated database,
 * act through the class under test, and then check the result with raw queries through m_Sql.Run.
 * The Lookup and Execute tests read an items table that already exists in each new database: apple
 * with qty 3, pear with qty 5 and price 0.75, and plum with qty below 1 and no usable price.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Valrovio.Framework.Configuration;
using Valrovio.Framework.Database;
using Valrovio.Framework.Licensing;
using Xunit;
using Lookup = Valrovio.Framework.Database.Helper.Lookup;

namespace Valrovio.Framework.Tests
{
    [Collection("SqlServer")]
    public class DataJobsTests
    {
        readonly SqlServerFixture m_Sql;

        public DataJobsTests(SqlServerFixture sql)
        {
            m_Sql = sql;
        }

        [Fact]
        public void DBAppSettings_SaveGetDelete()
        {
            string database = m_Sql.NewDatabase();
            DBAppSettings settings = new DBAppSettings(m_Sql.ConnectionString(database));

            Assert.Equal("none", settings.GetSetting("Theme", "none"));
            Assert.True(settings.SaveSetting("Theme", "dark"));
            Assert.True(settings.SaveSetting("Theme", "light"));
            // Saving "Theme" twice leaves one configuration row, so SaveSetting updates an
            // existing key instead of adding a second row.
            Assert.Equal(1, m_Sql.Run(database, "SELECT COUNT(*) FROM configuration"));

            // The second constructor takes the address, database, user and password separately,
            // yet reads the same row the first instance wrote.
            DBAppSettings byParts = new DBAppSettings(m_Sql.Address, database, "app", "secret");
            Assert.Equal("light", byParts.GetSetting("Theme", "none"));
            Assert.True(byParts.DeleteSetting("Theme"));
            // A second delete finds no row and returns false instead of throwing.
            Assert.False(byParts.DeleteSetting("Theme"));
            // The first instance sees the delete made through the second, so GetSetting reads the
            // table on each call.
            Assert.Equal("none", settings.GetSetting("Theme", "none"));

            // master has no configuration table, so the SqlException reaches the caller instead of
            // the default being returned.
            Assert.Throws<SqlException>(() => new DBAppSettings(m_Sql.ConnectionString("master")).GetSetting("Theme", "none"));
        }

        [Fact]
        public void DatabaseLicensing_KeysSavedAndReadBack()
        {
            string database = m_Sql.NewDatabase();
            string connection = m_Sql.ConnectionString(database);
            DBAppSettings settings = new DBAppSettings(connection);

            // The static and instance forms are mixed on purpose. The device keys land under
            // "RegistrationKey" and the user keys under "UsersRegistrationKey", which the
            // Registration reads below decode with the same key code.
            DatabaseLicensing.ActivateDeviceBasedKeys(connection, LicensingTests.KeyCode, 5, 30);
            new DatabaseLicensing(connection, LicensingTests.KeyCode).ActivateUserBasedKeys(7, 10);
            Registration devices = new Registration(LicensingTests.KeyCode, settings.GetSetting("RegistrationKey", ""));
            Registration users = new Registration(LicensingTests.KeyCode, settings.GetSetting("UsersRegistrationKey", ""));
            Assert.Equal(5, devices.GetNumberofLicenses());
            Assert.Equal(DateTime.Today.AddDays(30), devices.GetExpirationDate());
            Assert.Equal(7, users.GetNumberofLicenses());
            Assert.False(users.IsExpired);

            // The expire calls rewrite both keys to expire today. Per LicensingTests, a key
            // expiring today counts as expired.
            new DatabaseLicensing(connection, LicensingTests.KeyCode).ExpireDeviceBasedKeysToToday(5);
            DatabaseLicensing.ExpireUserBasedKeysToToday(connection, LicensingTests.KeyCode, 7);
            Assert.True(new Registration(LicensingTests.KeyCode, settings.GetSetting("RegistrationKey", "")).IsExpired);
            Assert.True(new Registration(LicensingTests.KeyCode, settings.GetSetting("UsersRegistrationKey", "")).IsExpired);
            // Still two rows after activating and expiring both keys: each write replaces its
            // key's row.
            Assert.Equal(2, m_Sql.Run(database, "SELECT COUNT(*) FROM configuration"));
        }

        [Fact]
        public void DBDiagnostics_VerifyConnection()
        {
            Assert.True(DBDiagnostics.VerifyDBConnection(m_Sql.ConnectionString("master")));
            Assert.True(DBDiagnostics.VerifyDBConnectionAllowExceptions(m_Sql.ConnectionString("master")));
            // FreePort leaves nothing listening on that loopback port, and Connect Timeout=2 keeps
            // the refused attempt short. The non-throwing form turns the failure into false.
            Assert.False(DBDiagnostics.VerifyDBConnection("Data Source=127.0.0.1," + NetworkTests.FreePort() + ";User ID=a;Password=b;Connect Timeout=2"));
            Assert.False(DBDiagnostics.VerifyDBConnection(m_Sql.ConnectionString("nosuchdb")));
            // For the same missing database, the AllowExceptions form lets the SqlException
            // through.
            Assert.Throws<SqlException>(() => DBDiagnostics.VerifyDBConnectionAllowExceptions(m_Sql.ConnectionString("nosuchdb")));
        }

        [Fact]
        public void DatabaseHelper_ExecutesScriptsWithGoLines()
        {
            string database = m_Sql.NewDatabase();
            // The GO separators vary in case ("GO" and "go") and in line ending (CRLF here, LF
            // below), so the splitter must accept all of these.
            string script = "CREATE TABLE [dbo].[orders] (id int IDENTITY(1,1) PRIMARY KEY, note nvarchar(max))\r\nGO\r\n"
                + "INSERT INTO dbo.orders (note) VALUES ('first')\r\ngo\r\nINSERT INTO orders (note) VALUES ('second')\r\nGO\r\n";
            using (DatabaseHelper helper = new DatabaseHelper(m_Sql.ConnectionString(database)))
            {
                helper.ExecuteSql(script);
                helper.ExecuteSqlWithoutExceptionHandling("INSERT INTO orders (note) VALUES ('third')\nGO\n");
                Exception failure = Assert.Throws<Exception>(() => helper.ExecuteSql("INSERT INTO missing (x) VALUES (1)\nGO\n"));
                // ExecuteSql replaces the server error with a plain Exception carrying this fixed
                // message, while the form below passes the SqlException through.
                Assert.Equal("Failed to execute internal. (ExecuteSql)", failure.Message);
                Assert.Throws<SqlException>(() => helper.ExecuteSqlWithoutExceptionHandling("INSERT INTO missing (x) VALUES (1)"));
            }
            // Three rows means neither failed batch inserted anything. Row id 2 holding "second"
            // shows the batches ran in script order.
            Assert.Equal(3, m_Sql.Run(database, "SELECT COUNT(*) FROM orders"));
            Assert.Equal("second", m_Sql.Run(database, "SELECT note FROM orders WHERE id = 2"));
        }

        [Fact]
        public void Lookup_StaticAndInstanceForms()
        {
            string database = m_Sql.NewDatabase();
            string connection = m_Sql.ConnectionString(database);
            Lookup lookup = new Lookup(connection);

            Assert.Equal(2, Lookup.DCount("items", "qty > 0", connection));
            // The static DCount closes its connection: the session leaves the server.
            DBMaintenance maintenance = new DBMaintenance(m_Sql.ConnectionString("master"));
            // Polls for up to 50 × 100 ms = 5 s for the session count to fall. Reaching zero also
            // shows that the Lookup constructed above holds no open session.
            for (int i = 0; i < 50 && maintenance.GetConnectedProcessCount(database) > 0; i++)
            {
                System.Threading.Thread.Sleep(100);
            }
            Assert.Equal(0, maintenance.GetConnectedProcessCount(database));
            Assert.Equal(2, lookup.DCount("items", "qty > 0"));
            // Only pear matches by name, and only pear (qty 5) has qty ≥ 4, so both counts are 1.
            Assert.Equal(1, Lookup.DCountWithParameter("items", "name = @name", connection, new SqlParameter("@name", "pear")));
            Assert.Equal(1, lookup.DCountWithParameter("items", "qty >= @qty", new SqlParameter("@qty", 4)));

            // The type of the default value sets the return type. No matching row for kiwi yields
            // the default, -1.
            Assert.Equal(5, lookup.DLookup("qty", "items", "name = 'pear'", -1));
            Assert.Equal(-1, lookup.DLookup("qty", "items", "name = 'kiwi'", -1));
            Assert.Equal("apple", lookup.DLookupWithParameters("name", "items", "qty = @qty", "none", new SqlParameter("@qty", 3)));
            Assert.Equal(0.75, Lookup.DLookup("price", "items", "name = 'pear'", connection, 0.0));
            // Plum's row exists but still yields the default, just like the missing kiwi row.
            Assert.Equal(9.9, Lookup.DLookup("price", "items", "name = 'plum'", connection, 9.9));
            Assert.Equal(9.9, Lookup.DLookup("price", "items", "name = 'kiwi'", connection, 9.9));

            // Without a default argument, DLookup returns a DataSet of matching rows; "1 = 1"
            // matches all three.
            Assert.Equal(3, Lookup.DLookup("name", "items", "1 = 1", connection).Tables[0].Rows.Count);
            Assert.Equal("plum", Lookup.DLookupWithParameters("name", "items", "qty < @qty", connection, new SqlParameter("@qty", 1)).Tables[0].Rows[0][0]);
            DataTable table = Lookup.DLookupDataTable("name, qty", "items", "qty > 0", connection);
            Assert.Equal(2, table.Rows.Count);
            // The DataTable keeps the server's column types, so qty comes back as int rather than
            // as text.
            Assert.Equal(typeof(int), table.Columns["qty"].DataType);
            Assert.Equal(3, Lookup.DLookupDataTableWithCommand("select * from items", connection).Rows.Count);
            Assert.Single(Lookup.DLookupDataTableWithParameters("*", "items", "name = @name", connection, new SqlParameter("@name", "apple")).Rows);

            // The command is returned unopened. The caller opens and closes its connection, and
            // the @unused parameter's null value is stored as DBNull.Value.
            SqlCommand command = Lookup.SqlCommandWithParameters("qty", "items", "name = @name", connection, new SqlParameter("@name", "apple"), new SqlParameter("@unused", null));
            Assert.Equal(DBNull.Value, command.Parameters["@unused"].Value);
            command.Connection.Open();
            Assert.Equal(3, command.ExecuteScalar());
            command.Connection.Close();

            Assert.Throws<SqlException>(() => Lookup.DCount("nosuch", "1 = 1", connection));
        }

        [Fact]
        public void Execute_UpdatesInsertsAndReturnsIdentity()
        {
            string database = m_Sql.NewDatabase();
            string connection = m_Sql.ConnectionString(database);

            // UpdateValues returns the number of rows changed: one for id = 1, and two for the two
            // rows with qty above 0.
            Assert.Equal(1, Execute.UpdateValues("name", "items", "green apple", "id = 1", connection));
            Assert.Equal(2, Execute.UpdateValues("qty", "items", (object)9, "qty > 0", connection));
            // The SqlParameter names are bare column names, without "@".
            Assert.Equal(1, Execute.InsertValues("items", connection, new SqlParameter("name", "fig"), new SqlParameter("qty", 2)));
            // Four rows are updated: the three original rows plus the fig row just inserted.
            Assert.Equal(4, Execute.RunCommand("UPDATE items SET price = 1.5 WHERE price IS NULL OR price < 1", connection));

            // A trigger's insert into another identity table does not change the id returned.
            m_Sql.Run(database, "CREATE TABLE audit (id int IDENTITY(1,1) PRIMARY KEY, note nvarchar(50))");
            m_Sql.Run(database, "CREATE TRIGGER items_audit ON dbo.items AFTER INSERT AS INSERT INTO dbo.audit (note) VALUES ('added')");
            // The ids run 1–3 for the original rows, 4 for fig, 5 for kiwi and 6 for lime.
            Assert.Equal(5, Convert.ToInt32(Execute.InsertValuesReturnIdentity("items", "id", connection, new SqlParameter("name", "kiwi"), new SqlParameter("qty", 1))));
            Assert.Equal(6, Convert.ToInt32(Execute.InsertValuesReturnIdentityAnsiWarningsOff("items", "id", connection, new SqlParameter("name", "lime"), new SqlParameter("price", 2.25))));

            Assert.Equal("green apple", m_Sql.Run(database, "SELECT name FROM items WHERE id = 1"));
            Assert.Equal(18, m_Sql.Run(database, "SELECT SUM(qty) FROM items WHERE id <= 2"));
            Assert.Equal(2.25, m_Sql.Run(database, "SELECT price FROM items WHERE name = 'lime'"));
            // The trigger fired once for kiwi and once for lime.
            Assert.Equal(2, m_Sql.Run(database, "SELECT COUNT(*) FROM audit"));
            Assert.Throws<SqlException>(() => Execute.InsertValues("items", connection, new SqlParameter("nosuchcolumn", 1)));
        }
    }
}

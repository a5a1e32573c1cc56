/*
 * Tests three DatabaseHelper features that need no running server: building connection strings
 * from their parts, detecting a SQL Server 2005 instance through the local machine registry, and
 * deleting a database's data and log files from disk.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Valrovio.Framework.Database;
using Xunit;

namespace Valrovio.Framework.Tests
{
    public class DatabaseHelperTests
    {
        [Fact]
        public void ConnectionString_WithAndWithoutInstance()
        {
            // A non-empty instance is joined to the server with a backslash, and an empty one
            // leaves the server name alone. The network library, database, user and password parts
            // are appended the same way in both cases.
            Assert.Equal("SERVER=db1\\SQLEXPRESS;Network Library=DBMSSOCN;DATABASE=sales;User ID=sa;Pwd=pw", Database.Helper.ConnectionString("db1", "SQLEXPRESS", "sales", "sa", "pw"));
            Assert.Equal("SERVER=db1;Network Library=DBMSSOCN;DATABASE=sales;User ID=sa;Pwd=pw", Database.Helper.ConnectionString("db1", "", "sales", "sa", "pw"));
        }

        [Fact]
        public void Sql2005InstanceInstalled_ReadsTheRegistry()
        {
            // A random suffix keeps the instance name from matching a real instance or a key left
            // by another run.
            string instance = "VALROVIOTEST" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string path = @"SOFTWARE\Microsoft\Microsoft SQL Server\" + instance;
            DatabaseHelper helper = new DatabaseHelper("Data Source=127.0.0.1;Initial Catalog=master");

            Assert.False(helper.Sql2005InstanceInstalled(instance));
            // Writing a CurrentVersion value under the instance's MSSQLServer\CurrentVersion key
            // makes the check succeed.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + path + @"\MSSQLServer\CurrentVersion", "CurrentVersion", "9.00.1399.06");
            try
            {
                Assert.True(helper.Sql2005InstanceInstalled(instance));
            }
            finally
            {
                // The finally block removes the whole instance key even when the assertion fails,
                // so the final check sees it gone.
                Registry.LocalMachine.DeleteSubKeyTree(path);
            }
            Assert.False(helper.Sql2005InstanceInstalled(instance));
        }

        [Fact]
        public void DeleteDatabaseFiles_RemovesDataAndLog()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dbfiles-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string mdf = Path.Combine(folder, "Shop.mdf");
            File.WriteAllText(mdf, "data");
            File.WriteAllText(Path.Combine(folder, "Shop_log.ldf"), "log");
            File.WriteAllText(Path.Combine(folder, "Other.mdf"), "other");

            // Given the .mdf path and the name "Shop", the helper removes Shop.mdf and
            // Shop_log.ldf beside it; the unrelated Other.mdf must survive.
            new DatabaseHelper("Data Source=127.0.0.1").DeleteDatabaseFiles(mdf, "Shop");

            Assert.Equal(new[] { Path.Combine(folder, "Other.mdf") }, Directory.GetFiles(folder));
        }
    }
}

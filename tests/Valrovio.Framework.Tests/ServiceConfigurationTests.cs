/*
 * Drives ServiceConfiguration's install and change calls and checks their effect in the text file
 * named by SCM_STANDIN_FILE, which must be set before the object is made. Each record is one
 * tab-separated line: name, display name, three numeric fields, executable path and account name;
 * the password isn't written. Failed calls return false and leave an error code that the static
 * GetLastError reports.
 */
using System;
using System.IO;
using Valrovio.Framework.Service;
using Xunit;

namespace Valrovio.Framework.Tests
{
    public class ServiceConfigurationTests
    {
        [Fact]
        public void InstallThenChange_ThroughTheServiceManager()
        {
            // A fresh file for each run keeps records from earlier runs out of the exact-text
            // checks below.
            string store = Path.Combine(Path.GetTempPath(), "services-" + Guid.NewGuid().ToString("N") + ".txt");
            Environment.SetEnvironmentVariable("SCM_STANDIN_FILE", store);
            ServiceConfiguration config = new ServiceConfiguration();

            Assert.True(config.InstallService("/opt/app/worker.exe", "AppWorker", "App Worker", @".\worker", "secret"));
            Assert.Equal("AppWorker\tApp Worker\t16\t3\t1\t/opt/app/worker.exe\t.\\worker", File.ReadAllText(store).Trim());

            // A second install under an existing name returns false with 1073 as the last error,
            // and the file keeps only the first record.
            Assert.False(config.InstallService("/opt/other.exe", "AppWorker", "Other", null, null));
            Assert.Equal(1073, ServiceConfiguration.GetLastError());

            // ServiceNoChange keeps the first and third numeric fields (16 and 1), AutoStart turns
            // the second field from 3 to 2, and the account becomes LocalSystem.
            Assert.True(config.ChangeService(ServiceConfiguration.ServiceControlType.ServiceNoChange, ServiceConfiguration.ServiceStartType.AutoStart,
                ServiceConfiguration.ServiceErrorType.ServiceNoChange, "AppWorker", "LocalSystem", null));
            Assert.Equal("AppWorker\tApp Worker\t16\t2\t1\t/opt/app/worker.exe\tLocalSystem", File.ReadAllText(store).Trim());

            Assert.False(config.ChangeService(ServiceConfiguration.ServiceControlType.OwnProcess, ServiceConfiguration.ServiceStartType.Disabled,
                ServiceConfiguration.ServiceErrorType.ErrorIgnore, "NoSuchService", null, null));
            // Changing an unknown service returns false with 1060.
            Assert.Equal(1060, ServiceConfiguration.GetLastError());

            // Each change closes its handles, so more changes than the manager keeps handles open go through.
            for (int i = 0; i < 1100; i++)
            {
                Assert.True(config.ChangeService(ServiceConfiguration.ServiceControlType.ServiceNoChange, ServiceConfiguration.ServiceStartType.AutoStart,
                    ServiceConfiguration.ServiceErrorType.ServiceNoChange, "AppWorker", null, null));
            }

            // With no account name (LocalSystem) the service may interact with the desktop.
            Assert.True(config.InstallService("/opt/app/helper.exe", "AppHelper", "App Helper", null, null));
            // The null account leaves an empty last field before the newline, and the first
            // numeric field reads 272 instead of the 16 that the service with an account got.
            Assert.Contains("AppHelper\tApp Helper\t272\t3\t1\t/opt/app/helper.exe\t\n", File.ReadAllText(store));
            File.Delete(store);
        }
    }
}

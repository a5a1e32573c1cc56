/*
 * Checks that XMLAppSettings creates its config file and folders, keeps key/value settings in the
 * file's appSettings section and reads them back through separate instances. Each test works in
 * its own folder under the temp path, so files from other runs don't interfere. The second test
 * feeds it files that are blank, that lack appSettings or that have a different root element.
 */
using System;
using System.IO;
using Valrovio.Framework.Configuration;
using Xunit;

namespace Valrovio.Framework.Tests
{
    public class XMLAppSettingsTests
    {
        /// <summary>
        /// Returns a nested path whose parent doesn't exist yet, so the first test needs the
        /// constructor to create both levels.
        /// </summary>
        static string NewFolder()
        {
            return Path.Combine(Path.GetTempPath(), "xmlsettings-" + Guid.NewGuid().ToString("N"), "sub");
        }

        [Fact]
        public void SaveGetOverwriteDelete()
        {
            string folder = NewFolder();
            XMLAppSettings settings = new XMLAppSettings(folder, "app.config");

            // Construction alone creates the file with an appSettings section, and a missing key
            // returns the given default.
            Assert.True(File.Exists(Path.Combine(folder, "app.config")));
            Assert.Contains("<appSettings>", File.ReadAllText(settings.GetConfigFileLocation()));
            Assert.Equal("none", settings.GetSetting("Color", "none"));

            settings.SaveSetting("Color", "blue");
            settings.SaveSetting("Size", "3");
            // Saving Color again overwrites blue, as the fresh instance below reads red.
            settings.SaveSetting("Color", "red");

            // A new instance over the same file sees both values, so SaveSetting writes to disk.
            XMLAppSettings reread = new XMLAppSettings(folder, "app.config");
            Assert.Equal("red", reread.GetSetting("Color", "none"));
            Assert.Equal("3", reread.GetSetting("Size", "none"));

            reread.DeleteSetting("Color");
            // Deleting a key that isn't there doesn't throw.
            reread.DeleteSetting("Missing");
            // The first instance sees the deletion made through the second one, so it doesn't
            // answer from values it read earlier.
            Assert.Equal("none", settings.GetSetting("Color", "none"));
            Assert.Equal("3", settings.GetSetting("Size", "none"));
            // A key containing a double quote gives the default instead of an error.
            Assert.Equal("none", settings.GetSetting("bad\"key", "none"));
        }

        [Fact]
        public void EmptyFileIsRefilledAndMissingAppSettingsIsAdded()
        {
            string folder = NewFolder();
            Directory.CreateDirectory(folder);
            // Whitespace-only content is refilled, so saving and reading then work.
            File.WriteAllText(Path.Combine(folder, "empty.config"), "  \r\n");
            XMLAppSettings settings = new XMLAppSettings(folder, "empty.config");
            settings.SaveSetting("A", "1");
            Assert.Equal("1", settings.GetSetting("A", ""));

            // A configuration root without appSettings gets the section added on save.
            File.WriteAllText(Path.Combine(folder, "bare.config"), "<configuration />");
            XMLAppSettings bare = new XMLAppSettings(folder, "bare.config");
            bare.SaveSetting("B", "2");
            Assert.Equal("2", bare.GetSetting("B", ""));

            File.WriteAllText(Path.Combine(folder, "other.config"), "<settings />");
            // A different root element makes construction plus save fail with exactly Exception.
            Assert.Throws<Exception>(() => new XMLAppSettings(folder, "other.config").SaveSetting("C", "3"));
        }
    }
}

/*
 * Tests for the settings file, secret encryption, log filtering, ObservableList and the native
 * file move. xUnit builds a new instance for each test, so each test gets its own temporary folder
 * from the constructor, and Dispose deletes it afterwards. Tests that use AppSettings share its
 * one global settings file. The log test therefore restores the three settings it changes, even
 * when an assertion fails.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using CustomCollections;
using FileTransferApp;
using Logging2;
using Native;
using Utilities;
using Xunit;

namespace GalbeTor.Tests
{
    public class CoreTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so each test instance gets its own
        /// folder name.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "CoreTests-" + Guid.NewGuid().ToString("N"));

        public CoreTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // The delete is recursive, removing whatever the test left inside the folder.
            Directory.Delete(dir, true);
        }

        [Fact]
        public void SettingNeverSetComesBackWithTheDefaultFromAppSettings()
        {
            SettingsFile settings = AppSettings.GetInstance().SettingsFile;
            // The caller's default of 6 loses to the default AppSettings itself holds for
            // "Retries". "ProxyUser" is a known setting whose default is empty, so it gives ""
            // rather than "caller", while an unknown name falls back to the caller's value.
            Assert.Equal(30, settings.ReadSetting("Retries", 6));
            Assert.True(settings.GetBool("OpenExplorer"));
            Assert.Equal("", settings.GetString("ProxyUser", "caller"));
            Assert.Equal("caller", settings.GetString("NoSuchSetting", "caller"));
            Assert.Equal(settings.GetDefaultLogFolder(), settings.GetValue("LogFolder"));
        }

        [Fact]
        public void SetValueSurvivesANewSettingsFileReadingTheSameFile()
        {
            var first = new SettingsFile(dir, "t.xml");
            first.SetValue("Retries", 12);
            first.SetValue("EnablePassword", true);
            // The string holds XML special characters and quotes, so saving and reading back must
            // escape and unescape them.
            first.SetValue("StartupPassword", "a<b>&\"c\"");
            first.Save();

            var second = new SettingsFile(dir, "t.xml");
            int requests = 0;
            // The handler counts requests and supplies a value. It must not be called for the
            // three stored names, only once for "Other", which the file doesn't hold.
            second.SettingRequested += (s, e) => { requests++; e.Value = "default"; };
            Assert.Equal(12, second.ReadSetting("Retries", 6));
            Assert.True(second.GetBool("EnablePassword"));
            Assert.Equal("a<b>&\"c\"", second.GetString("StartupPassword", ""));
            Assert.Equal(0, requests);
            Assert.Equal("default", second.GetValue("Other"));
            Assert.Equal(1, requests);
        }

        [Fact]
        public void UnreadableSettingsFileCountsAsEmptyAndIsReplacedOnSave()
        {
            // The XML is cut off mid-attribute. The constructor must not throw; reads give the
            // caller's defaults, and Save writes a valid file in its place.
            File.WriteAllText(Path.Combine(dir, "t.xml"), "<settings><setting name=");
            var settings = new SettingsFile(dir, "t.xml");
            Assert.Equal("def", settings.GetString("Language", "def"));
            Assert.Equal(6, settings.ReadSetting("Retries", 6));
            settings.SetValue("Language", "de-DE");
            settings.Save();
            Assert.Equal("de-DE", new SettingsFile(dir, "t.xml").GetValue("Language"));
        }

        [Fact]
        public void SettingThatDoesNotConvertGivesTheCallersDefault()
        {
            var settings = new SettingsFile(dir, "t.xml");
            // "many" can't become an int or a bool, so ReadSetting returns the caller's 6 and
            // GetBool returns false.
            settings.SetValue("Retries", "many");
            Assert.Equal(6, settings.ReadSetting("Retries", 6));
            Assert.False(settings.GetBool("Retries"));
        }

        [Fact]
        public void EncryptedSecretDecryptsToItself()
        {
            // Non-ASCII letters and a colon check that the text survives encoding both ways. The
            // empty string maps to itself, and text not made by Encrypt decrypts to "" instead of
            // throwing.
            string secret = "pässwörd:42";
            string stored = CryptoAndJsonHelper.Encrypt(secret);
            Assert.NotEqual(secret, stored);
            Assert.Equal(secret, CryptoAndJsonHelper.Decrypt(stored));
            Assert.Equal("", CryptoAndJsonHelper.Encrypt(""));
            Assert.Equal("", CryptoAndJsonHelper.Decrypt(""));
            Assert.Equal("", CryptoAndJsonHelper.Decrypt("not a stored secret"));
        }

        [Fact]
        public void LogLineBelowTheConfiguredLevelIsNotWritten()
        {
            SettingsFile settings = AppSettings.GetInstance().SettingsFile;
            string[] names = { "SaveLogs", "LogFolder", "DetailedLog" };
            // The method group converts to a Converter of string to string, so this saves the
            // current value of each name for the finally block.
            string[] before = Array.ConvertAll(names, settings.GetValue);
            try
            {
                string log = Path.Combine(dir, "GalbeTor.log");
                settings.SetValue("LogFolder", dir);
                settings.SetValue("SaveLogs", false);
                AppLog.GetInstance().Write(AppLog.LogLevel.Error, "not saved");
                // With SaveLogs off, not even an Error line creates the log file.
                Assert.False(File.Exists(log));

                settings.SetValue("SaveLogs", true);
                settings.SetValue("DetailedLog", false);
                AppLog.GetInstance().Write(AppLog.LogLevel.Debug, "debug line");
                AppLog.GetInstance().Write(AppLog.LogLevel.Verbose, "verbose line");
                AppLog.GetInstance().Write(AppLog.LogLevel.Warning, "warning line");
                string text = File.ReadAllText(log);
                // With DetailedLog off, Debug and Verbose are dropped and Warning is written with
                // its level in brackets before the text.
                Assert.Contains("[Warning] warning line", text);
                Assert.DoesNotContain("debug line", text);
                Assert.DoesNotContain("verbose line", text);

                settings.SetValue("DetailedLog", true);
                AppLog.GetInstance().Write(AppLog.LogLevel.Debug, "debug line");
                // Turning DetailedLog on lets Debug lines through into the same file.
                Assert.Contains("[Debug] debug line", File.ReadAllText(log));
            }
            finally
            {
                for (int i = 0; i < names.Length; i++)
                    settings.SetValue(names[i], before[i]);
            }
        }

        [Fact]
        public void RemoveWhereRemovesOnlyMatchingItemsAndReportsEach()
        {
            var list = new ObservableList<int>();
            list.AddRange(new[] { 1, 2, 3, 4 });
            int removed = 0;
            // Only Remove notifications are counted, so the 2 proves that RemoveWhere raises one
            // event per removed item rather than a single reset.
            list.CollectionChanged += (s, e) => { if (e.Action == NotifyCollectionChangedAction.Remove) removed++; };
            list.RemoveWhere(i => i % 2 == 0);
            Assert.Equal(new[] { 1, 3 }, list);
            Assert.Equal(2, removed);
        }

        [Fact]
        public void MoveFileExReplacesTheTarget()
        {
            string source = Path.Combine(dir, "new"), target = Path.Combine(dir, "old");
            File.WriteAllText(source, "new");
            File.WriteAllText(target, "old");
            // The flags value 11 is passed through as given; the call overwrites the existing
            // target. The second call fails because the source no longer exists.
            Assert.True(FileOperations.MoveFileEx(source, target, 11));
            Assert.Equal("new", File.ReadAllText(target));
            Assert.False(File.Exists(source));
            Assert.False(FileOperations.MoveFileEx(source, target, 11));
        }
    }
}

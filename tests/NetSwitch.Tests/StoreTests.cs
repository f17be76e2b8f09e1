/*
 * Exercises ConfigStore, Startup and demo mode against real files. The constructor refuses to run
 * unless HOME is inside the temp folder and ConfigStore.Folder inside HOME, and then deletes that
 * folder so every test starts without saved data. Dispose turns the static Program.Fake flag back
 * off for the next test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace NetSwitch.Tests
{
    /// <summary>
    /// Configurazioni salvate, avvio con Windows e dati dimostrativi. Il comando di test del README
    /// punta HOME e XDG_CONFIG_HOME a una cartella temporanea: qui lo si verifica prima di scrivere.
    /// </summary>
    public class StoreTests : IDisposable
    {
        public StoreTests()
        {
            string home = Environment.GetEnvironmentVariable("HOME") ?? "";
            // GetTempPath ends with a separator; trimming the slash lets a HOME without the
            // trailing slash still match.
            Assert.True(home.StartsWith(Path.GetTempPath().TrimEnd('/')), "HOME deve essere una cartella temporanea");
            Assert.StartsWith(home, ConfigStore.Folder);
            // The recursive delete removes the saved file and any .bak copy left by a previous
            // test.
            if (Directory.Exists(ConfigStore.Folder)) Directory.Delete(ConfigStore.Folder, true);
        }

        public void Dispose() { Program.Fake = false; }

        [Fact]
        public void ConfigurationsAreKeptAcrossRuns()
        {
            var list = new List<SavedConfig>
            {
                new SavedConfig { Name = "Casa", Dhcp = true },
                new SavedConfig { Name = "Ufficio", Address = "192.168.10.50/24", Gateway = "192.168.10.1", Dns2 = "9.9.9.9" },
            };
            ConfigStore.Save(list);
            list[0].Name = "Casa 2";
            // The second save replaces the file, so the load below finds two entries, not four.
            ConfigStore.Save(list);

            var back = ConfigStore.Load();
            Assert.Equal(new[] { "Casa 2", "Ufficio" }, back.Select(c => c.Name));
            Assert.True(back[0].Dhcp);
            Assert.Equal("192.168.10.50/24  gw 192.168.10.1  dns 9.9.9.9", back[1].Summary);
            // A field never set comes back as an empty string, not null, and the summary lists
            // only the second DNS.
            Assert.Equal("", back[1].Dns1);
        }

        [Fact]
        public void BrokenFileIsSetAsideAndGivesAnEmptyList()
        {
            Directory.CreateDirectory(ConfigStore.Folder);
            // A truncated XML document that cannot be read back.
            File.WriteAllText(ConfigStore.FilePath, "<ArrayOfSavedConfig><SavedConfig>");

            Assert.Empty(ConfigStore.Load());
            // The unreadable file is kept beside the original with .bak appended and its content
            // unchanged, and Load returns an empty list.
            Assert.Equal("<ArrayOfSavedConfig><SavedConfig>", File.ReadAllText(ConfigStore.FilePath + ".bak"));
        }

        [Fact]
        public void StartWithWindowsCanBeTurnedOnAndOff()
        {
            Assert.True(Startup.Enable().Ok);
            Assert.True(Startup.IsEnabled());
            Assert.True(Startup.Disable().Ok);
            Assert.False(Startup.IsEnabled());
        }

        [Fact]
        public void FakeModeShowsDemoDataAndTouchesNothing()
        {
            Program.Fake = true;
            var adapters = NetInfo.GetAdapters();
            // Nell'ordine dei gruppi del pannello: connesse, non connesse, disattivate.
            Assert.Equal(new[] { 0, 0, 1, 2 }, adapters.Select(a => a.IsConnected ? 0 : a.AdminEnabled ? 1 : 2));
            // The two demo configurations come back even though the constructor deleted the
            // folder.
            Assert.Equal(2, ConfigStore.Load().Count);

            ConfigStore.Save(new List<SavedConfig>());
            // Saving in demo mode writes nothing: the folder is not even created.
            Assert.False(Directory.Exists(ConfigStore.Folder));
        }
    }
}

/*
 * Tests that UserSettings writes defaults into a fresh settings file, saves and reloads its
 * values, and survives a broken file. It also tests that FileLogger keeps only messages at or
 * above its level. Both run in the temporary home that StandIn set up, where the settings file was
 * first written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MediaController.Utils;
using Xunit;

namespace MediaController.Tests
{
    public class SettingsAndLogTests : StandIn
    {
        [Fact]
        public void SettingsAreWrittenWithDefaultsThenSavedAndLoadedBack()
        {
            UserSettings settings = UserSettings.Instance;
            // The temporary home was new, so the file read at start had just been written with
            // defaults.
            Assert.False(SettingsFileExistedAtStart);
            Assert.Contains("<SlideShowTimeout>15</SlideShowTimeout>", SettingsWrittenAtStart);
            Assert.Contains("UniqueDeviceName=\"" + settings.LocalPlayerUDN + "\" DisplayName=\"Local Player\" Type=\"LOCAL\"", SettingsWrittenAtStart);

            settings.SlideShowTimeout = 42;
            settings.ShowSharingOptions = false;
            settings.LastSelectedRendererID = "uuid:renderer-a";
            settings.RendererConfigList = new List<DeviceConfig>
            {
                new DeviceConfig { UniqueDeviceName = settings.LocalPlayerUDN, DisplayName = "This PC", Type = "LOCAL" },
                new DeviceConfig { UniqueDeviceName = "uuid:renderer-a", DisplayName = "Renderer A", Type = "TV", IsMarked = true }
            };
            settings.ServerConfigList = new List<DeviceConfig> { new DeviceConfig { UniqueDeviceName = "uuid:server-a", DisplayName = "Server A", Type = "MediaServers" } };
            // After saving, every value is overwritten in memory so that LoadSettings must bring
            // back the saved ones.
            settings.SaveSettings();

            settings.SlideShowTimeout = 1;
            settings.ShowSharingOptions = true;
            settings.LastSelectedRendererID = string.Empty;
            settings.RendererConfigList = new List<DeviceConfig> { new DeviceConfig { UniqueDeviceName = settings.LocalPlayerUDN, DisplayName = "Local Player", Type = "LOCAL" } };
            settings.ServerConfigList = new List<DeviceConfig>();
            settings.LoadSettings();

            Assert.Equal(42, settings.SlideShowTimeout);
            Assert.False(settings.ShowSharingOptions);
            Assert.Equal("uuid:renderer-a", settings.LastSelectedRendererID);
            Assert.Equal(new[] { settings.LocalPlayerUDN + " This PC", "uuid:renderer-a Renderer A" },
                settings.RendererConfigList.Select(r => r.UniqueDeviceName + " " + r.DisplayName));
            Assert.True(settings.RendererConfigList[1].IsMarked);
            Assert.Equal("Server A", settings.ServerConfigList.Single().DisplayName);

            // A malformed file: the root is never closed and the timeout is not a number.
            File.WriteAllText(settings.AppSettingsFileName, "<Settings><SlideShowTimeout>many</SlideShowTimeout>");
            settings.LoadSettings();
            // The test expects the file to be rewritten from the values in memory, still 42 after
            // the earlier load.
            Assert.Equal("42", XDocument.Load(settings.AppSettingsFileName).Root.Element("SlideShowTimeout").Value);
        }

        [Fact]
        public void LogFileTakesMessagesUpToItsLevel()
        {
            FileLogger logger = FileLogger.Instance;
            // A fresh id keeps lines from other tests or runs from matching.
            string id = Guid.NewGuid().ToString("N");
            logger.Log(LogLevel.DEBUG, "debug {0}", id);
            logger.Log(LogLevel.WARNING, "warning " + id);
            logger.Log(LogLevel.INFO, "info " + id);

            string text = string.Empty;
            // Polls because the line may reach the file after Log returns; it waits for the INFO
            // line, logged last.
            WaitUntil(() =>
            {
                // ReadWrite sharing lets the file be read while the logger may hold it open, and
                // OpenOrCreate avoids an error if it does not exist yet.
                using (var stream = new FileStream(logger.LogFile, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
                    text = new StreamReader(stream).ReadToEnd();
                return text.Contains("INFO info " + id);
            });
            Assert.Contains("WARNING warning " + id, text);
            // With the level at INFO the DEBUG message is dropped while WARNING and INFO are kept.
            Assert.DoesNotContain("debug " + id, text);
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml.Linq;
using MediaController.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MediaController.Tests
{
    /// <summary>
    /// Base of the test classes. When the tests' assembly is loaded, before the library is first
    /// used, it points the settings and log folder at a temporary home and UPNP_DEVICES at the
    /// tests' devices file, and sets the log level to INFO.
    /// </summary>
    public abstract class StandIn
    {
        protected static string DevicesFile;
        protected static bool SettingsFileExistedAtStart;
        protected static string SettingsWrittenAtStart;

        [ModuleInitializer]
        internal static void Start()
        {
            string home = Path.Combine(Path.GetTempPath(), "MediaController.Tests." + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);

            XDocument devices = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices.xml"));
            XNamespace didl = "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/", dc = "http://purl.org/dc/elements/1.1/", upnp = "urn:schemas-upnp-org:metadata-1-0/upnp/";
            devices.Root.Add(new XElement("device",
                new XAttribute("type", "urn:schemas-upnp-org:device:MediaServer:1"), new XAttribute("udn", "uuid:server-big"),
                new XElement("service", new XAttribute("type", "urn:schemas-upnp-org:service:ContentDirectory:1")),
                new XElement(didl + "DIDL-Lite", Enumerable.Range(0, 450).Select(i => new XElement(didl + "item",
                    new XAttribute("id", "t" + i), new XAttribute("parentID", "0"),
                    new XElement(dc + "title", "Track " + i), new XElement(upnp + "class", "object.item.audioItem.musicTrack"))))));
            Directory.CreateDirectory(home);
            DevicesFile = Path.Combine(home, "devices.xml");
            devices.Save(DevicesFile);
            Environment.SetEnvironmentVariable("UPNP_DEVICES", DevicesFile);

            SettingsFileExistedAtStart = Directory.GetFiles(home, "MediaControllerSettings.xml", SearchOption.AllDirectories).Any();
            SettingsWrittenAtStart = StartSettings();
        }

        /// <summary>
        /// Kept out of Start, because Mono initialises the classes that a method
        /// names when it compiles the method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static string StartSettings()
        {
            UserSettings.Instance.LogLevel = "INFO";
            return File.ReadAllText(UserSettings.Instance.AppSettingsFileName);
        }

        /// <summary>
        /// Waits up to ten seconds for the condition.
        /// </summary>
        protected static void WaitUntil(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Lets the compiler run StandIn.Start as the module initializer on net48.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

/*
 * Checks how ServerManager and RendererManager find, look up, check and drop the devices listed in
 * the file that UPNP_DEVICES names. The test class is itself the observer of both managers and
 * records add and remove callbacks as strings. TakeEvents hands over and clears what arrived since
 * its last call. A server search is awaited through searchComplete, which the completion callback
 * sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using MediaController.MediaRenderer;
using MediaController.MediaServer;
using Xunit;

namespace MediaController.Tests
{
    public class DeviceManagerTests : StandIn, IServerManagerCallback, IRendererManagerCallback
    {
        List<string> events = new List<string>();
        /// <summary>
        /// AutoResetEvent: each WaitOne consumes one signal, so a second search must send its own
        /// completion before the second wait returns.
        /// </summary>
        AutoResetEvent searchComplete = new AutoResetEvent(false);

        /// <summary>
        /// Callbacks may come from another thread, so every write to events takes the same lock as
        /// TakeEvents.
        /// </summary>
        void IServerManagerCallback.ServerAdded(Server server) { lock (events) events.Add("added " + server.UniqueDeviceName + " " + server.Name); }
        void IServerManagerCallback.ServerRemoved(Server server) { lock (events) events.Add("removed " + server.UniqueDeviceName); }
        void IServerManagerCallback.ServerSearchComplete() { searchComplete.Set(); }
        /// <summary>
        /// Renderer additions are not recorded, so the renderer test sees only removals.
        /// </summary>
        void IRendererManagerCallback.RendererAdded(Renderer renderer) { }
        void IRendererManagerCallback.RendererRemoved(Renderer renderer) { lock (events) events.Add("removed " + renderer.UniqueDeviceName); }
        void IRendererManagerCallback.RendererSearchComplete() { }

        string[] TakeEvents()
        {
            lock (events)
            {
                string[] taken = events.ToArray();
                events.Clear();
                return taken;
            }
        }

        ServerManager FindServers()
        {
            var manager = new ServerManager();
            // Registered before the search starts so that no add callback is missed.
            manager.Observers.Add(this);
            manager.FindServers();
            Assert.True(searchComplete.WaitOne(10000));
            return manager;
        }

        [Fact]
        public void ServerManagerFindsKeepsAndDropsMediaServers()
        {
            ServerManager manager = FindServers();
            // Four servers in devices-file order; server-big is added by StandIn without a name,
            // so its entry ends in a space.
            Assert.Equal(new[] { "added uuid:server-a Server A", "added uuid:server-b Server B", "added uuid:server-silent Silent Server", "added uuid:server-big " }, TakeEvents());

            Assert.True(manager.Present("uuid:server-a"));
            // The server manager does not count a renderer's UDN as present.
            Assert.False(manager.Present("uuid:renderer-a"));
            Assert.Equal("Server A", manager.GetActiveByUDN("uuid:server-a").Name);
            Assert.True(manager.CheckAccess("uuid:server-a"));
            // The silent server is listed but fails the access check.
            Assert.False(manager.CheckAccess("uuid:server-silent"));

            Server b = manager.GetActiveByUDN("uuid:server-b");
            manager.ReportRemoval(b);
            Assert.Equal(new[] { "removed uuid:server-b" }, TakeEvents());
            Assert.False(manager.Present("uuid:server-b"));

            // Saves a copy of the devices file without server-a and searches again with that copy.
            XDocument devices = XDocument.Load(DevicesFile);
            devices.Root.Elements("device").Where(d => (string)d.Attribute("udn") == "uuid:server-a").Remove();
            string changed = Path.Combine(Path.GetDirectoryName(DevicesFile), "devices-without-a.xml");
            devices.Save(changed);
            Environment.SetEnvironmentVariable("UPNP_DEVICES", changed);
            try
            {
                manager.FindServers();
                Assert.True(searchComplete.WaitOne(10000));
            }
            finally
            {
                // Restored in finally so the later tests, which run one after another, see the
                // full file.
                Environment.SetEnvironmentVariable("UPNP_DEVICES", DevicesFile);
            }
            // b, dropped by ReportRemoval above, is found anew, and a, missing from the file, is
            // dropped; servers still present raise nothing.
            Assert.Equal(new[] { "added uuid:server-b Server B", "removed uuid:server-a" }, TakeEvents());
            Assert.False(manager.Present("uuid:server-a"));
        }

        [Fact]
        public void ServerManagerDropsAPresentServerThatNoLongerAnswers()
        {
            ServerManager manager = FindServers();
            TakeEvents();

            // Looking up the silent server returns null and drops it, raising a removal.
            Assert.Null(manager.GetActiveByUDN("uuid:server-silent"));
            Assert.Equal(new[] { "removed uuid:server-silent" }, TakeEvents());
            Assert.False(manager.Present("uuid:server-silent"));
            // An unknown UDN gives null from both lookups.
            Assert.Null(manager.GetActiveByUDN("uuid:server-unknown"));
            Assert.Null(manager.FindByUDN("uuid:server-unknown"));
        }

        [Fact]
        public void RendererManagerFindsChecksAndDropsRenderers()
        {
            // Used without a search: FindByUDN finds a listed renderer on its own.
            var manager = new RendererManager();
            manager.Observers.Add(this);

            Renderer renderer = manager.FindByUDN("uuid:renderer-a");
            Assert.Equal("Renderer A", renderer.Name);
            Assert.Equal("127.0.0.1", renderer.IPAddress.ToString());
            Assert.True(manager.Present("uuid:renderer-a"));
            Assert.True(manager.CheckAccess("uuid:renderer-a"));
            Assert.Null(manager.FindByUDN("uuid:renderer-unknown"));

            // Found but not reachable, so the silent renderer fails CheckAccess.
            Assert.NotNull(manager.FindByUDN("uuid:renderer-silent"));
            Assert.False(manager.CheckAccess("uuid:renderer-silent"));

            manager.ReportRemoval(renderer);
            Assert.Equal(new[] { "removed uuid:renderer-a" }, TakeEvents());
            Assert.False(manager.Present("uuid:renderer-a"));
            // After ReportRemoval the renderer is neither present nor accessible.
            Assert.False(manager.CheckAccess("uuid:renderer-a"));
        }
    }
}

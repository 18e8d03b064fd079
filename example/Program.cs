/*
 * Registers a Program as observer of a ServerManager, starts the asynchronous server search and
 * blocks on searchComplete until ServerSearchComplete sets it. It then starts a LibraryAggregation
 * for every server found and collects each item that the aggregation's ItemAdded event reports. It
 * polls IsProcessing every 100 ms until aggregation ends. Last, it prints the items and asks
 * ResolutionSelector which resolution of the first one the local player's protocolInfo can stream.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using MediaController.Common;
using MediaController.Formats;
using MediaController.MediaRenderer;
using MediaController.MediaServer;
using MediaController.MediaServerAggregation;
using MediaController.Utils;

namespace MediaController.Example
{
    /// <summary>
    /// Finds the media servers, aggregates their music and tells what the local player would stream
    /// of the first item.
    /// </summary>
    class Program : IServerManagerCallback
    {
        /// <summary>
        /// Written by the observer callbacks and read by Main; every access locks the list itself.
        /// </summary>
        List<Server> servers = new List<Server>();
        /// <summary>
        /// Starts unset; ServerSearchComplete sets it, and being a manual-reset event it stays set
        /// afterwards.
        /// </summary>
        ManualResetEvent searchComplete = new ManualResetEvent(false);

        public void ServerAdded(Server server)
        {
            Console.WriteLine("Server added: {0} ({1})", server.Name, server.UniqueDeviceName);
            lock (servers)
                servers.Add(server);
        }

        public void ServerRemoved(Server server)
        {
            Console.WriteLine("Server removed: {0}", server.UniqueDeviceName);
            // Matches by UDN rather than by reference, since ServerManager may report a removal
            // with a new Server holding only the UDN.
            lock (servers)
                servers.RemoveAll(s => s.UniqueDeviceName == server.UniqueDeviceName);
        }

        public void ServerSearchComplete()
        {
            Console.WriteLine("Search complete");
            searchComplete.Set();
        }

        static void Main()
        {
            UserSettings settings = UserSettings.Instance;
            Console.WriteLine("Settings: {0}", settings.AppSettingsFileName);

            var program = new Program();
            var serverManager = new ServerManager();
            serverManager.Observers.Add(program);
            serverManager.FindServers();
            // No timeout: Main goes on only once ServerSearchComplete has set the event.
            program.searchComplete.WaitOne();

            var library = new List<LibraryContainer>();
            var aggregation = new LibraryAggregation();
            // The handler locks library because the aggregation may raise ItemAdded while Main is
            // still starting other servers.
            aggregation.ItemAdded += (sender, e) => { lock (library) library.Add(e.NewItem); };
            lock (program.servers)
                program.servers.ForEach(aggregation.StartAggregation);
            // Sleeps in 100 ms steps until no aggregation is running; library is complete only
            // after this loop.
            while (aggregation.IsProcessing())
                Thread.Sleep(100);

            foreach (LibraryContainer item in library)
                Console.WriteLine("{0} ({1})", item.Title, item.Server.Name);

            // With no items found, nothing is resolved and Main simply returns.
            if (library.Count > 0)
            {
                try
                {
                    Resolution resolution = new ResolutionSelector().GetBestResolutionForDMP(settings.LocalPlayerProtocolInfo, new PlayListItem(library[0]));
                    Console.WriteLine("Local player streams {0}: {1}", library[0].Title, resolution);
                }
                catch (StandardErrorException e)
                {
                    Console.WriteLine("Local player cannot stream {0}: {1}", library[0].Title, e.Error);
                }
            }
        }
    }
}

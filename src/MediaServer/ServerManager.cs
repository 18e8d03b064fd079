/*
 * Runs a UPnP search for MediaServer devices and keeps those offering a ContentDirectory service
 * in ServerMap, keyed by UDN. It tells each observer when a server is added or removed and when
 * the search completes. ServerMap is shared by the finder callbacks and the public lookups, so
 * every access locks it, and observers are notified after the lock is released. FindByUDN stores
 * servers synchronously without notifying observers, and GetActiveByUDN drops a stored server that
 * no longer accepts a TCP connection, reporting it removed.
 */
using System;
using System.Collections.Generic;
using UPNPLib;
using MediaController.Utils;

namespace MediaController.MediaServer
{
    /// <summary>
    /// Finds media servers with a ContentDirectory service and keeps them by UDN, as
    /// RendererManager does for renderers.
    /// </summary>
    public class ServerManager : IServerManager
    {
        /// <summary>
        /// Asynchronous: results arrive later through ServerAdded, ServerRemoved and
        /// ServerSearchComplete.
        /// </summary>
        public void FindServers()
        {
            // The finder calls ServerAdded, ServerRemoved and ServerSearchComplete below as
            // devices appear, leave and the initial search ends.
            serverFinder.Find("urn:schemas-upnp-org:device:MediaServer:1", ServerAdded, ServerRemoved, ServerSearchComplete);
        }

        /// <summary>
        /// Synchronous lookup; the server found is kept, replacing any entry for the same UDN.
        /// </summary>
        public Server FindByUDN(string udn)
        {
            UPnPDevice device = new UPnPFinder().FindByUDN(udn);
            if (device == null)
                return null;

            // No interface Guid is known here, so NetworkInterfaceAddress falls back to the
            // loopback address unless some local interface's id parses to Guid.Empty.
            Server server = CreateServer(device, Guid.Empty);
            lock (ServerMap)
            {
                // Observers are not told of a server stored this way.
                ServerMap[server.UniqueDeviceName] = server;
            }
            return server;
        }

        public bool Present(string udn)
        {
            lock (ServerMap)
            {
                return ServerMap.ContainsKey(udn);
            }
        }

        /// <summary>
        /// Null when the server is not present; a present server that does not answer is reported
        /// removed and null is returned.
        /// </summary>
        public Server GetActiveByUDN(string udn)
        {
            Server server;
            lock (ServerMap)
            {
                ServerMap.TryGetValue(udn, out server);
            }
            // IsDeviceAccessible may block for up to a second while it tries to connect.
            if (server != null && !Helper.IsDeviceAccessible(server.InternalDevice))
            {
                // Takes the same path as a removal from the finder: the entry leaves ServerMap and
                // every observer gets ServerRemoved.
                ReportRemoval(server);
                return null;
            }
            return server;
        }

        public bool CheckAccess(string udn)
        {
            Server server;
            lock (ServerMap)
            {
                ServerMap.TryGetValue(udn, out server);
            }
            return server != null && Helper.IsDeviceAccessible(server.InternalDevice);
        }

        public void ReportRemoval(Server server)
        {
            ServerRemoved(0, server.UniqueDeviceName);
        }

        private Server CreateServer(UPnPDevice device, Guid intf)
        {
            return new Server((UPNPAVTOOLKITlib.IUPnPDevice)device)
            {
                ServerManager = this,
                UniqueDeviceName = device.UniqueDeviceName,
                Name = Helper.FormatFriendlyName(device.FriendlyName),
                Description = device.Description,
                NetworkInterfaceAddress = Helper.GetIPAddressForInterface(intf),
                IPAddress = Helper.GetDeviceIPAddress((UPNPAVTOOLKITlib.IUPnPDevice)device)
            };
        }

        private void ServerAdded(int lFindData, UPnPDevice pDevice, ref Guid pIntf)
        {
            try
            {
                bool contentDirectory = false;
                foreach (UPnPService service in pDevice.Services)
                {
                    // The |= keeps the flag set once any service has matched, so the order of the
                    // services does not matter.
                    contentDirectory |= service.ServiceTypeIdentifier.Equals("urn:schemas-upnp-org:service:ContentDirectory:1");
                }
                if (!contentDirectory)
                    return;

                Server server;
                lock (ServerMap)
                {
                    // A server announced twice is ignored, so observers hear about it once.
                    if (ServerMap.ContainsKey(pDevice.UniqueDeviceName))
                        return;
                    // pIntf is the interface the device was found on; UPnPFinder passes Guid.Empty
                    // for devices reported without one.
                    server = CreateServer(pDevice, pIntf);
                    ServerMap.Add(server.UniqueDeviceName, server);
                }
                // Observers run outside the lock, so a slow observer does not hold ServerMap
                // against the other callbacks and lookups.
                Observers.ForEach(o => o.ServerAdded(server));
                Logger.Log(LogLevel.INFO, "ServerAdded {0}, {1}", server.UniqueDeviceName, server.Name);
            }
            catch (SystemException se)
            {
                // A SystemException from the device or from creating the server is logged and
                // swallowed, so the finder's callback returns normally.
                Logger.Log(LogLevel.CRITICAL, se);
            }
        }

        /// <summary>
        /// Observers get the stored server, or one holding only the UDN when it was not kept.
        /// </summary>
        private void ServerRemoved(int lFindData, string bstrUDN)
        {
            Logger.Log(LogLevel.CRITICAL, "ServerRemoved {0}", bstrUDN);

            Server server;
            lock (ServerMap)
            {
                if (ServerMap.TryGetValue(bstrUDN, out server))
                    ServerMap.Remove(bstrUDN);
            }
            server = server ?? new Server() { UniqueDeviceName = bstrUDN };
            Observers.ForEach(o => o.ServerRemoved(server));
        }

        private void ServerSearchComplete(int lFindData)
        {
            Logger.Log(LogLevel.DEBUG, "SearchComplete {0}", lFindData);

            Observers.ForEach(o => o.ServerSearchComplete());
        }

        #region Private Data Members
        ILog Logger = FileLogger.Instance;
        Dictionary<string, Server> ServerMap = new Dictionary<string, Server>();

        UPnPFinder serverFinder = new UPnPFinder();
        /// <summary>
        /// An observer added after a server was announced is never told of it, since a repeated
        /// announcement is ignored.
        /// </summary>
        List<IServerManagerCallback> _CallbackObservers = new List<IServerManagerCallback>();

        public List<IServerManagerCallback> Observers
        {
            get { return _CallbackObservers; }
        }
        #endregion
    }
}

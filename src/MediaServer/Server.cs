/*
 * Wraps one UPnP media server device and reads its content directory through a COM AV toolkit. A
 * content directory object is created on first use and cached, and the container-listing methods
 * share it: they page through Browse or Search results, patch and sanitize the returned DIDL-Lite
 * XML, and keep only objects whose ids pass ContainerValidator. Each kept object is wrapped as a
 * LibraryContainer, and the listing methods sort their results by title. Presence and access
 * checks go through ServerManager, which must be assigned before IsValid, Validate or
 * ReportRemoval is called. Dispose releases the cached directory and the device COM references.
 */
namespace MediaController.MediaServer
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Runtime.InteropServices;

    using LibraryContainer = MediaController.Common.LibraryContainer;
    using UPNPAVTOOLKITlib;
    using Helper = MediaController.Utils.Helper;

    /// <summary>
    /// Holds COM references to the device and its content directory. Callers should dispose it so
    /// those references are released deterministically rather than left to the finalizer.
    /// </summary>
    public class Server : IDisposable
    {
        /// <summary>
        /// Set once the COM references have been released, so a second Dispose or a later finalizer
        /// run does nothing.
        /// </summary>
        private bool disposed;
        private IServerManager _serverManager;
        /// <summary>
        /// Stays null until GetContentDirectory builds it, and is reused for every later Browse and
        /// Search.
        /// </summary>
        private ContentDirectoryClass ContentDirectory { get; set; }
        public IServerManager ServerManager
        {
            get
            {
                return _serverManager;
            }

            set
            {
                _serverManager = value;
            }
        }

        /// <summary>
        /// The device is handed to the content directory's Init and to
        /// ContainerValidator.FromServer, so it must be set before any listing method runs.
        /// </summary>
        public IUPnPDevice InternalDevice { get; set; }
        /// <summary>
        /// This is the key passed to ServerManager for the presence and access checks.
        /// </summary>
        public string UniqueDeviceName { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public IPAddress NetworkInterfaceAddress { get; set; }
        internal IPAddress IPAddress { get; set; }

        private MediaController.Utils.ILog Logger = MediaController.Utils.FileLogger.Instance;

        public Server()
        {
        }

        public Server(IUPnPDevice device) : this()
        {
            InternalDevice = device;
        }

        /// <summary>
        /// Returns the cached directory when one exists. Otherwise it initialises a new one against
        /// InternalDevice and caches it, so only the first call pays the Init cost.
        /// </summary>
        internal ContentDirectoryClass GetContentDirectory()
        {
            if (ContentDirectory != null)
            {
                return ContentDirectory;
            }

            ContentDirectoryClass cd = new ContentDirectoryClass();
            cd.Init(InternalDevice);
            ContentDirectory = cd;
            return ContentDirectory;
        }

        /// <summary>
        /// Lists the root ("0") children in pages of 10. COM failures and system exceptions are
        /// logged, and whatever was gathered before the failure is still returned.
        /// </summary>
        [STAThread]
        public List<LibraryContainer> GetContainers()
        {
            var items = new List<LibraryContainer>();
            ContentDirectoryClass contentDirectory = null;
            try
            {
                contentDirectory = GetContentDirectory();

                var containerListResult = string.Empty;
                uint containerListResultLength = 0;
                uint containerListTotal = 0;
                uint containerListUpdateID = 0;
                // This is the paging cursor, and each round advances it by the number of items the
                // server returned.
                uint startingindex = 0;

                // For example, with 23 root children the pages hold 10, 10 and 3 items and the
                // fourth call returns 0, so Browse runs four times. A COMException ends the loop
                // at once, keeping the earlier pages.
                while (true)
                {
                    try
                    {
                        var filter = "upnp:class EQU \"object.container\"";

                        // Locking on the instance serialises Browse calls on the shared content
                        // directory when several threads list the same server.
                        lock (this)
                        {
                            contentDirectory.Browse(
                                "0",
                                "BrowseDirectChildren",
                                filter,
                                startingindex,
                                10,
                                string.Empty,
                                ref containerListResult,
                                ref containerListResultLength,
                                ref containerListTotal,
                                ref containerListUpdateID);
                        }

                    }
                    catch (COMException comEx)
                    {
                        Logger.Log(MediaController.Utils.LogLevel.CRITICAL, "GetContainers", comEx);
                        break;
                    }

                    // An empty page is the only normal way out of the loop, because the reported
                    // total is not consulted here.
                    if (containerListResultLength == 0)
                    {
                        break;
                    }

                    startingindex = startingindex + containerListResultLength;

                    var DestinationObjectList = new UPnPObjectCollectionClass();

                    // Some servers emit dlna:dlnaManaged without declaring the dlna prefix. In
                    // that case the declaration is appended right after the upnp namespace
                    // declaration so the XML parses. This only takes effect when the upnp
                    // declaration appears in exactly this form.
                    if (containerListResult.Contains("dlna:dlnaManaged") && !containerListResult.Contains("xmlns:dlna="))
                    {
                        containerListResult = containerListResult.Replace("xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\"", "xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\" xmlns:dlna=\"urn:schemas-upnp-org:metadata-1-5/dlna/\"");
                    }

                    // The result is sanitised before parsing, and each page is parsed into its own
                    // collection.
                    DestinationObjectList.Init(Helper.SanitizeDIDLLiteString(containerListResult));

                    foreach (IUPnPObject DestinationObject in DestinationObjectList)
                    {
                        // Objects whose id the validator rejects are dropped, so the result can
                        // hold fewer items than the server returned.
                        if (ContainerValidator.FromServer(InternalDevice).IsValid(DestinationObject.Id))
                        {
                            items.Add(new LibraryContainer(this, DestinationObject));
                        }
                    }

                    // The collection is released after each page so COM objects do not pile up
                    // across a long listing.
                    Marshal.ReleaseComObject(DestinationObjectList);
                }

                // Sorting happens once, after all pages are collected, using the title comparison
                // below.
                items.Sort(SortContainerByName);
            }
            catch (SystemException ser)
            {
                Logger.Log(MediaController.Utils.LogLevel.CRITICAL, "GetContainers", ser);
            }

            return items;
        }

        /// <summary>
        /// Lists the direct children of the given container in pages of 200, asking only for the
        /// listed properties. A non-container yields an empty list without contacting the server.
        /// COM errors here are logged at INFO rather than CRITICAL.
        /// </summary>
        [STAThread]
        public List<LibraryContainer> GetContainers(LibraryContainer lc)
        {
            var items = new List<LibraryContainer>();
            if (!lc.IsContainer)
            {
                return items;
            }

            int totalBytes = 0;

            ContentDirectoryClass contentDirectory = null;
            try
            {
                contentDirectory = GetContentDirectory();

                var containerListResult = string.Empty;
                uint containerListReturned = 0;
                uint containerListTotal = 0;
                uint containerListUpdateID = 0;
                uint startingindex = 0;

                while (true)
                {
                    try
                    {
                        var filter = "@id,@ParentID,@refID,dc:title,upnp:album,upnp:artist,upnp:genre,upnp:class,res@duration,res@size,upnp:albumArtURI";
                        lock (this)
                        {
                            contentDirectory.Browse(
                                lc.Id,
                                "BrowseDirectChildren",
                                filter,
                                startingindex,
                                200,
                                string.Empty,
                                ref containerListResult,
                                ref containerListReturned,
                                ref containerListTotal,
                                ref containerListUpdateID);
                        }
                    }
                    catch (COMException comEx)
                    {
                        Logger.Log(MediaController.Utils.LogLevel.INFO, "GetContainers", comEx);
                        break;
                    }

                    // As with the root listing, paging stops at the first empty page.
                    if (containerListReturned == 0)
                    {
                        break;
                    }

                    startingindex = startingindex + containerListReturned;
                    totalBytes += containerListResult.Length;
                    var DestinationObjectList = new UPnPObjectCollectionClass();

                    if (containerListResult.Contains("dlna:dlnaManaged") && !containerListResult.Contains("xmlns:dlna="))
                    {
                        containerListResult = containerListResult.Replace("xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\"", "xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\" xmlns:dlna=\"urn:schemas-upnp-org:metadata-1-5/dlna/\"");
                    }

                    DestinationObjectList.Init(Helper.SanitizeDIDLLiteString(containerListResult));

                    foreach (IUPnPObject DestinationObject in DestinationObjectList)
                    {

                        if (ContainerValidator.FromServer(InternalDevice).IsValid(DestinationObject.Id))
                        {
                            items.Add(new LibraryContainer(this, DestinationObject));
                        }
                    }

                    Marshal.ReleaseComObject(DestinationObjectList);
                }

                items.Sort(SortContainerByName);
            }
            catch (SystemException ser)
            {
                Logger.Log(MediaController.Utils.LogLevel.CRITICAL, "GetContainers", ser);
            }

            return items;
        }

        /// <summary>
        /// Requests at most one child (start 0, count 1) and returns it wrapped, provided the
        /// validator accepts its id. Otherwise, or when lc is not a container or anything fails,
        /// the result is null.
        /// </summary>
        [STAThread]
        internal LibraryContainer GetContainerFirstItem(LibraryContainer lc)
        {

            if (lc.IsContainer)
            {
                ContentDirectoryClass contentDirectory = null;

                try
                {
                    contentDirectory = GetContentDirectory();

                    var containerListResult = string.Empty;
                    uint containerListReturned = 0;
                    uint containerListTotal = 0;
                    uint containerListUpdateID = 0;

                    try
                    {
                        var filter = "@id,@ParentID,@refID,dc:title,upnp:album,upnp:artist,upnp:genre,upnp:class,res@duration,res@size,upnp:albumArtURI";
                        lock (this)
                        {
                            contentDirectory.Browse(
                                lc.Id,
                                "BrowseDirectChildren",
                                filter,
                                0,
                                1,
                                string.Empty,
                                ref containerListResult,
                                ref containerListReturned,
                                ref containerListTotal,
                                ref containerListUpdateID);
                        }
                    }
                    catch (COMException comEx)
                    {
                        // A Browse failure is only logged. The result string stays empty, and
                        // parsing then proceeds with whatever the sanitiser makes of it, typically
                        // yielding no objects.
                        Logger.Log(MediaController.Utils.LogLevel.CRITICAL, "GetContainerFirstItem", comEx);
                    }

                    var DestinationObjectList = new UPnPObjectCollectionClass();
                    try
                    {
                        DestinationObjectList.Init(Helper.SanitizeDIDLLiteString(containerListResult));

                        foreach (IUPnPObject DestinationObject in DestinationObjectList)
                        {
                            if (ContainerValidator.FromServer(InternalDevice).IsValid(DestinationObject.Id))
                            {
                                return new LibraryContainer(this, DestinationObject);
                            }
                        }
                    }
                    finally
                    {
                        // The COM collection is released on every path, the return above included.
                        Marshal.ReleaseComObject(DestinationObjectList);
                    }
                }
                catch (SystemException ser)
                {
                    Logger.Log(MediaController.Utils.LogLevel.CRITICAL, "GetContainerFirstItem", ser);
                }
            }

            return null;
        }

        /// <summary>
        /// Titles are compared with string.CompareTo, which is culture-sensitive, so the ordering
        /// follows the current culture.
        /// </summary>
        private int SortContainerByName(LibraryContainer a, LibraryContainer b)
        {
            return a.Title.CompareTo(b.Title);
        }

        /// <summary>
        /// Escapes a value for use inside a quoted search criterion. Backslashes are doubled first,
        /// so the backslashes added for quotes are not doubled again. For example, a"b\c becomes
        /// a"b\\c and then a\"b\\c. A null value stays null.
        /// </summary>
        private static string EscapeSearchValue(string value)
        {
            if (value == null)
            {
                return null;
            }

            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Searches beneath the given container for titles containing the text. The property
        /// searched depends on the container's SearchKey, and results are paged 200 at a time and
        /// filtered and sorted like the browse listings.
        /// </summary>
        [STAThread]
        public List<LibraryContainer> GetContainers(LibraryContainer lc, string searchText)
        {
            var items = new List<LibraryContainer>();
            if (!lc.IsContainer)
            {
                return items;
            }

            ContentDirectoryClass contentDirectory = null;
            try
            {
                contentDirectory = GetContentDirectory();
                var containerListResult = string.Empty;
                var escapedSearchText = EscapeSearchValue(searchText);
                // For example, the text Love gives the criterion dc:title contains "Love". It
                // stays on dc:title unless the switch below picks album or artist.
                var filter = string.Format("dc:title contains \"{0}\"", escapedSearchText);

                var container = ContainerValidator.FromServer(InternalDevice).GetContainer(lc.Id);

                // Only the keys "Album" and "Artist" change the criterion. Any other key,
                // including null, keeps the title search.
                switch (container.SearchKey)
                {
                    case "Album":
                        filter = string.Format("upnp:album contains \"{0}\"", escapedSearchText);
                        break;
                    case "Artist":
                        filter = string.Format("upnp:artist contains \"{0}\"", escapedSearchText);
                        break;
                }

                uint containerListCount = 0;
                uint totalMatches = 0;
                uint containerListUpdateID = 0;
                uint startingIndex = 0;

                while (true)
                {

                    // After the first call, paging stops once the cursor reaches the total the
                    // server reported. For example, with 450 matches the cursor goes 0, 200, 400,
                    // 450, and the loop exits before a fourth Search. While the total is 0, only
                    // an empty page ends the loop.
                    if ((totalMatches != 0) && (startingIndex >= totalMatches))
                    {
                        break;
                    }

                    try
                    {
                        contentDirectory.Search(
                            lc == null ? "0" : lc.Id,
                            filter,
                            "*",
                            startingIndex,
                            200,
                            string.Empty,
                            ref containerListResult,
                            ref containerListCount,
                            ref totalMatches,
                            ref containerListUpdateID);
                    }
                    catch (COMException comEx)
                    {
                        Logger.Log(MediaController.Utils.LogLevel.CRITICAL, "GetContainers", comEx);
                        break;
                    }

                    // An empty page also ends the loop, which covers servers that report no total.
                    if (containerListCount == 0)
                    {
                        break;
                    }

                    startingIndex = startingIndex + containerListCount;
                    var DestinationObjectList = new UPnPObjectCollectionClass();

                    DestinationObjectList.Init(Helper.SanitizeDIDLLiteString(containerListResult));

                    foreach (IUPnPObject DestinationObject in DestinationObjectList)
                    {
                        if (ContainerValidator.FromServer(InternalDevice).IsValid(DestinationObject.Id))
                        {
                            items.Add(new LibraryContainer(this, DestinationObject));
                        }
                    }

                    Marshal.ReleaseComObject(DestinationObjectList);
                }

                items.Sort(SortContainerByName);
            }
            catch (SystemException ser)
            {
                Logger.Log(MediaController.Utils.LogLevel.CRITICAL, "GetContainers", ser);
            }

            return items;
        }

        /// <summary>
        /// Presence is checked first, and because of the &amp;&amp; short-circuit the access check
        /// runs only for a present device. This method never reports anything back to
        /// ServerManager.
        /// </summary>
        public bool IsValid()
        {
            return ServerManager.Present(UniqueDeviceName) && ServerManager.CheckAccess(UniqueDeviceName);
        }

        /// <summary>
        /// Behaves like IsValid, but a device that is listed yet refuses access is also reported as
        /// removed. An absent device is simply answered with false.
        /// </summary>
        public bool Validate()
        {
            if (ServerManager.Present(UniqueDeviceName))
            {
                // double-check, in case the upnp cache is dirty
                if (ServerManager.CheckAccess(UniqueDeviceName))
                {
                    return true;
                }

                ReportRemoval();
                return false;
            }

            return false;
        }

        /// <summary>
        /// Delegates to the manager, passing this instance so it can identify which server
        /// disappeared.
        /// </summary>
        public void ReportRemoval()
        {
            this.ServerManager.ReportRemoval(this);
        }

        /// <summary>
        /// Calling Dispose suppresses finalization, so the release logic runs at most once through
        /// the finalizer.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing flag is not consulted, so explicit disposal and the finalizer both perform
        /// the same COM releases.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                // The cached content directory is bound to the device, so it is released first.
                if (ContentDirectory != null)
                {
                    Marshal.ReleaseComObject(ContentDirectory);
                }

                if (InternalDevice != null)
                {
                    Marshal.ReleaseComObject(InternalDevice);
                }

                // Both references are cleared so the object holds nothing after release. Together
                // with the disposed flag, this keeps repeated calls from touching released
                // objects.
                ContentDirectory = null;
                InternalDevice = null;
                this.disposed = true;
            }
        }

        /// <summary>
        /// This runs only for instances that were never disposed, because Dispose suppresses
        /// finalization.
        /// </summary>
        ~Server()
        {
            Dispose(false);
        }
    }
}

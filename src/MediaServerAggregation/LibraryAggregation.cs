/*
 * Builds one shared media library from UPnP media servers. Each server is scanned by a
 * low-priority background thread that pages through a ContentDirectory Search and adds the
 * matching items to a collection linked to the shared one. StartAggregation and the completion
 * handler share two locked structures: a list of running workers and a queue of waiting ones. In
 * single-thread mode at most one scan runs, and each finished scan starts the next valid queued
 * server. Cache files are named from the server's device name, live in a per-user Cache folder,
 * and are written, read, expired or deleted through XmlSerializer and file-pattern matching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using MediaController.Utils;
using MediaController.MediaServer;
using MediaController.Common;
using UPNPAVTOOLKITlib;

namespace MediaController.MediaServerAggregation
{
    public class LibraryAggregation
    {
        /// <summary>
        /// Shared target of every scan. It is locked while being cleared, and the public item
        /// events are forwarded to it, so subscribers attach directly to this collection.
        /// </summary>
        private LibraryCollection totalCollection;

        /// <summary>
        /// Set to true in the constructor. While true, only one worker runs and the rest wait in
        /// threadQueue.
        /// </summary>
        private bool singleThreadMode;
        private List<ThreadInfo> threadList;
        private Queue<ThreadInfo> threadQueue;

        /// <summary>
        /// Passed as the targetID of the Search criterion "upnp:class derivedfrom ...", so the
        /// default matches audio items and any class derived from them.
        /// </summary>
        private string aggregationLibraryType = "object.item.audioItem";

        public string AggregationLibraryType
        {
            get { return aggregationLibraryType; }
            set { aggregationLibraryType = value; }
        }

        /// <summary>
        /// Add and remove go straight to totalCollection, so subscribing only works once the
        /// constructor has created it.
        /// </summary>
        public event EventHandler<LibraryAggregationEventArgs> ItemAdded
        {
            add { totalCollection.ItemAdded += value; }
            remove { totalCollection.ItemAdded -= value; }
        }
        public event EventHandler<LibraryAggregationEventArgs> ItemRemoved
        {
            add { totalCollection.ItemRemoved += value; }
            remove { totalCollection.ItemRemoved -= value; }
        }
        public event EventHandler OneAggregationUpdated;
        public event EventHandler ServerItemCleared
        {
            add { totalCollection.ServerItemCleared += value; }
            remove { totalCollection.ServerItemCleared -= value; }
        }
        public event EventHandler AllItemCleared
        {
            add { totalCollection.AllItemCleared += value; }
            remove { totalCollection.AllItemCleared -= value; }
        }

        private ILog logger = FileLogger.Instance;

        IServerManager serverManager = new ServerManager();

        private string excludingClassString;
        private string[] excludingClasses = new string[0];
        private bool binaryCacheFormat;

        /// <summary>
        /// Reads the cache expiry and the exclusion list from user settings, fixes single-thread
        /// mode and the XML (non-"dat") cache format, and creates the cache folder if it is
        /// missing.
        /// </summary>
        public LibraryAggregation()
        {
            totalCollection = new LibraryCollection();
            ExpirationDays = UserSettings.Instance.ExpirationDaysOfCache;

            ExcludeClassString = UserSettings.Instance.ExcludingClassesFromAggregation;
            singleThreadMode = true;
            threadList = new List<ThreadInfo>();
            if (singleThreadMode == true)
            {
                threadQueue = new Queue<ThreadInfo>();
            }

            binaryCacheFormat = false;

            if (Directory.Exists(CacheFolder) == false)
            {
                Directory.CreateDirectory(CacheFolder);
            }
        }

        /// <summary>
        /// Computed on each access from the user application directory, so a change to that setting
        /// moves the folder.
        /// </summary>
        public static string CacheFolder
        {
            get
            {
                return Path.Combine(UserSettings.Instance.UserApplicationDirectory, "Cache");
            }
        }

        /// <summary>
        /// Splits on ';', so "a;b" gives two classes and an empty string gives one empty entry. A
        /// null value throws when Split is called.
        /// </summary>
        public string ExcludeClassString
        {
            set
            {
                excludingClassString = value;
                excludingClasses = excludingClassString.Split(';');
            }
        }
        public int ExpirationDays { get; set; }

        /// <summary>
        /// Matches the server with Equals. An entry whose thread has already ended counts as not
        /// alive.
        /// </summary>
        public bool IsThreadAlive(Server server)
        {
            lock (threadList)
            {
                ThreadInfo ti = threadList.FirstOrDefault(ts => ts.MyServer.Equals(server));
                if (ti != null &&
                    ti.MyThread.IsAlive)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Checks only the queue and compares servers with ==, unlike the device-name comparison in
        /// StartAggregation.
        /// </summary>
        public bool IsWaitingUpdate(Server server)
        {
            lock (threadQueue)
            {
                if (threadQueue.FirstOrDefault(q => q.MyServer == server) != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Looks only at running workers, so a server that is still queued reports false here.
        /// </summary>
        public bool IsProcessing(Server server)
        {
            if (IsThreadAlive(server))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only the first running entry is checked. In single-thread mode the list holds at most
        /// one, because workers are added only when it is empty.
        /// </summary>
        public bool IsProcessing()
        {
            lock (threadList)
            {
                ThreadInfo ti = threadList.FirstOrDefault();
                if (ti != null &&
                    ti.MyThread.IsAlive)
                {
                    return true;
                }
            }

            lock (threadQueue)
            {
                if (threadQueue.Count > 0)
                {
                    return true;
                }
            }

            return false;
        }

        public void StartAggregation(Server server)
        {
            // The running list and the queue are checked and changed under one lock. This keeps two
            // callers from both passing the checks for the same server, or both seeing the list
            // empty and starting two workers.
            lock (threadList)
            {
                // A server already running, matched by unique device name, is ignored, so a
                // repeated start cannot launch a second scan of it.
                if (threadList.FirstOrDefault(ts => ts.MyServer.UniqueDeviceName.Equals(server.UniqueDeviceName)) != null)
                {
                    return;
                }

                if (singleThreadMode == true)
                {
                    lock (threadQueue)
                    {
                        if (threadQueue.FirstOrDefault(ts => ts.MyServer.UniqueDeviceName.Equals(server.UniqueDeviceName)) != null)
                        {
                            return;
                        }
                    }
                }

                ThreadInfo ti = CreateThreadInfo(server);

                // With a worker already running, the new entry waits. ThreadProc_ThreadCompleted
                // starts it once the list empties.
                if ((singleThreadMode == true) &&
                    (threadList.Count > 0))
                {
                    lock (threadQueue)
                    {
                        threadQueue.Enqueue(ti);
                    }
                }
                else
                {
                    threadList.Add(ti);
                    StartThread(ti);
                }
            }
        }

        /// <summary>
        /// Stops and drops the running worker for this server. Queued entries stay where they are,
        /// and the cache is not touched here.
        /// </summary>
        public void StopAggregation(Server server, bool bDeleteCache)
        {
            lock (threadList)
            {
                ThreadInfo ti = threadList.FirstOrDefault(t => t.MyServer.Equals(server));
                if (ti != null)
                {
                    threadList.Remove(ti);
                    StopThread(ti);
                    ti.MyThread = null;
                    ti = null;
                }
            }
        }

        /// <summary>
        /// Removes this server's items from the shared collection. When asked, it also deletes
        /// every cache file matching the server's pattern, whatever its timestamp.
        /// </summary>
        public void ClearServer(Server server, bool bDeleteCache)
        {
            lock (totalCollection)
            {
                totalCollection.ClearServerItems(server.UniqueDeviceName);
            }

            if (bDeleteCache == true)
            {
                DeleteCacheFiles(GenerateCacheFileNameForSearch(server), string.Empty);
            }
        }

        /// <summary>
        /// The queue is emptied first, so a worker that finishes while the others are being stopped
        /// finds nothing to start. Then all items and every file in the cache folder go.
        /// </summary>
        public void ClearAll()
        {
            lock (threadQueue)
            {
                threadQueue.Clear();
            }

            lock (threadList)
            {
                foreach (ThreadInfo ti in threadList)
                {
                    StopThread(ti);
                }
                threadList.Clear();
            }

            lock (totalCollection)
            {
                totalCollection.ClearAllItems();
            }

            DeleteCacheFiles("*", string.Empty);
        }

        /// <summary>
        /// Pages through a Search from root container "0", 200 results at a time sorted by title,
        /// and adds the item objects to collection. Items are tagged with server, while
        /// serverForBrowse supplies the ContentDirectory. Path goes to StoragePath or LibraryPath
        /// depending on inStorageFolder. When isCacheExists is true, items the collection can
        /// update in place are not added again. The return value stays false on every path shown.
        /// </summary>
        private bool UpdateCollectionItems(ref LibraryCollection collection, Server server, Server serverForBrowse, string targetID, string path, bool inStorageFolder, bool isCacheExists, ManualResetEvent cancelEvent)
        {
            logger.Log(LogLevel.DEBUG, "{0}:UpdateCollectionItems({1}) =====>>>", Environment.TickCount, server.Name);

            bool retval = false;

            string resultMetadata = string.Empty;
            uint iStartingIndex = 0;
            uint cRequested = 200;
            uint cReturned = 0;
            uint cTotalMatches = 0;
            uint cUpdateID = 0;

            // The entry log line reads server.Name before this check.
            if (collection == null)
            {
                throw new ArgumentNullException();
            }

            ContentDirectoryClass contentDirectory = null;
            try
            {
                contentDirectory = serverForBrowse.GetContentDirectory();
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                logger.Log(LogLevel.CRITICAL, ex);
                return false;
            }
            // Example with 450 matches: pages start at 0, 200 and 400, and the loop ends when
            // iStartingIndex reaches 450.
            do
            {
                // Cancellation is checked once per page without waiting, so a cancel lands between
                // pages and keeps the items already added.
                if (cancelEvent.WaitOne(0))
                {
                    break;
                }

                try
                {

                    string searchCriteria = "upnp:class derivedfrom \"" + targetID + "\" and @refID exists false";

                    contentDirectory.Search("0", searchCriteria, "*", iStartingIndex, cRequested, "+dc:title", ref resultMetadata, ref cReturned, ref cTotalMatches, ref cUpdateID);

                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    logger.Log(LogLevel.CRITICAL, "Search failed: " + ex);
                    // A failed Search or unparsable result ends the paging, but earlier pages stay
                    // in the collection.
                    break;
                }

                UPnPObjectCollectionClass objects = null;
                try
                {
                    objects = new UPnPObjectCollectionClass();
                    // The raw DIDL-Lite is passed through the sanitizing helper before the COM
                    // collection parses it.
                    string encodedMetadata = Helper.SanitizeDIDLLiteString(resultMetadata);
                    objects.Init(encodedMetadata);
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    logger.Log(LogLevel.CRITICAL, ex);
                    break;
                }

                foreach (IUPnPObject obj in objects)
                {
                    // A substring test, so containers and anything whose class does not contain
                    // "object.item" are skipped.
                    if (obj.Class.Contains("object.item") == true)
                    {
                        string refID = obj.GetPropertyString("@refID", 0);
                        // Plain items, without a reference, become new containers unless the
                        // cached collection could update an existing one.
                        if (string.IsNullOrEmpty(refID) == true)
                        {
                            if ((isCacheExists == true) &&
                                (collection.UpdateItem(obj, path, inStorageFolder) == true))
                            {
                                logger.Log(LogLevel.DEBUG, "{0}:Collection.UpdateItem(1) Id:{1}, refID:{2}, Path:{3}, StorageFolder:{4}", Environment.TickCount, obj.Id, refID, path, inStorageFolder);
                                continue;
                            }

                            LibraryContainer lc = new LibraryContainer(server, obj);
                            if (inStorageFolder == true)
                            {
                                lc.StoragePath = path;
                            }
                            else
                            {
                                lc.LibraryPath = path;
                            }
                            collection.AddItem(lc);
                            logger.Log(LogLevel.DEBUG, "{0}:Collection.AddItem(1) Id:{1}, refID:{2}, Path:{3}, StorageFolder:{4}", Environment.TickCount, obj.Id, refID, path, inStorageFolder);
                            continue;
                        }

                        // A reference item is kept only when scanning a storage folder. Its Id is
                        // replaced by refID so it stands for the referenced item.
                        if (inStorageFolder == true)
                        {
                            if ((isCacheExists == true) &&
                                (collection.UpdateItem(refID, path, inStorageFolder) == true))
                            {
                                logger.Log(LogLevel.DEBUG, "{0}:Collection.UpdateItem(2) Id:{1}, refID:{2}, Path:{3}, StorageFolder:{4}", Environment.TickCount, obj.Id, refID, path, inStorageFolder);
                                continue;
                            }

                            LibraryContainer lc = new LibraryContainer(server, obj);
                            lc.Id = refID;
                            lc.StoragePath = path;
                            collection.AddItem(lc);
                        }
                    }
                }

                // Advances by the number actually returned rather than by cRequested, so short
                // pages do not skip results.
                iStartingIndex += cReturned;
            } while (iStartingIndex < cTotalMatches);

            return retval;
        }

        /// <summary>
        /// Browses the metadata of targetID and recurses on ParentID until the root, whose ParentID
        /// is "-1", returns the server name. For example, Music under root gives
        /// "ServerName/Music", and Albums under that gives "ServerName/Music/Albums". A failed
        /// Browse returns empty, and the child then uses its bare title.
        /// </summary>
        private string GenerateFolderTreeName(Server server, string targetID)
        {
            string ret = string.Empty;

            string retParent = string.Empty;
            string resultMetadata = string.Empty;
            uint iStartingIndex = 0;
            uint cRequested = 1;
            uint cReturned = 0;
            uint cTotalMatches = 0;
            uint cUpdateID = 0;

            ContentDirectoryClass contentDirectory = server.GetContentDirectory();

            try
            {
                contentDirectory.Browse(targetID, "BrowseMetadata", "*", iStartingIndex, cRequested, "", ref resultMetadata, ref cReturned, ref cTotalMatches, ref cUpdateID);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                logger.Log(LogLevel.CRITICAL, "Browse failed: " + ex);
                return string.Empty;
            }

            UPnPObjectCollectionClass objects = new UPnPObjectCollectionClass();
            objects.Init(Helper.SanitizeDIDLLiteString(resultMetadata));
            foreach (IUPnPObject obj in objects)
            {
                if (obj.ParentID != "-1")
                {
                    retParent = GenerateFolderTreeName(server, obj.ParentID);
                    if (retParent.Length > 0)
                    {
                        ret = retParent + "/" + obj.Title;
                        break;
                    }
                    else
                    {
                        ret = obj.Title;
                        break;
                    }
                }
                else
                {
                    ret = server.Name + ret;
                    break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Produces "&lt;device name&gt;_&lt;yyyyMMddHHmmss&gt;.xml", or ".dat" in binary mode.
        /// Characters the helper treats as invalid in file names become "-".
        /// </summary>
        private string GenerateCacheFileName(Server server)
        {
            return string.Format("{0}_{1:yyyyMMddHHmmss}.{2}", Helper.ReplaceInvalidFileNameChars(server.UniqueDeviceName, "-"), DateTime.Now, binaryCacheFormat ? "dat" : "xml");
        }
        /// <summary>
        /// The same name with "*" in place of the timestamp, matching every cache file of the
        /// server.
        /// </summary>
        private string GenerateCacheFileNameForSearch(Server server)
        {
            return string.Format("{0}_*.{1}", Helper.ReplaceInvalidFileNameChars(server.UniqueDeviceName, "-"), binaryCacheFormat ? "dat" : "xml");
        }

        /// <summary>
        /// Returns only the file name, not the full path, or string.Empty when no file matches.
        /// </summary>
        private string FindFirstCacheFile(Server server)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(CacheFolder);
            FileInfo[] fi = dirInfo.GetFiles(GenerateCacheFileNameForSearch(server));
            if (fi.Length > 0)
            {
                return fi[0].Name;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns null when no cache file exists or deserialization fails. The "dat" branch reads
        /// just an item list with XmlSerializer, and the XML branch reads a whole
        /// LibraryCollection.
        /// </summary>
        private LibraryCollection LoadCacheFromFile(Server server)
        {
            LibraryCollection lc = null;

            string sourcePath = FindFirstCacheFile(server);
            if (sourcePath != string.Empty)
            {
                if (binaryCacheFormat == true)
                {
                    logger.Log(LogLevel.DEBUG, "{0}:LoadCache:Binary:{1} ... started", Environment.TickCount, server.Name);

                    FileStream reader = new FileStream(Path.Combine(CacheFolder, sourcePath), FileMode.Open);
                    XmlSerializer serializer = new XmlSerializer(typeof(List<LibraryContainer>));
                    try
                    {
                        lc = new LibraryCollection();
                        lc.Items = (List<LibraryContainer>)serializer.Deserialize(reader);
                    }
                    catch (Exception e)
                    {
                        lc = null;
                        logger.Log(LogLevel.CRITICAL, e);
                    }
                    reader.Close();
                }
                else
                {
                    logger.Log(LogLevel.DEBUG, "{0}:LoadCache:Xml:{1} ... started", Environment.TickCount, server.Name);

                    XmlSerializer ser = new XmlSerializer(typeof(LibraryCollection));
                    Stream fs = new FileStream(Path.Combine(CacheFolder, sourcePath), FileMode.Open, FileAccess.Read);

                    try
                    {
                        lc = (LibraryCollection)ser.Deserialize(fs);
                    }
                    catch (Exception e)
                    {
                        lc = null;
                        logger.Log(LogLevel.CRITICAL, e);
                    }
                    fs.Close();
                }
            }

            // Each loaded item gets the passed Server object assigned, so the items point at the
            // current instance.
            if ((lc != null) &&
                (lc.Items != null))
            {
                lc.Items.ForEach(lca => lca.Server = server);
            }

            logger.Log(LogLevel.DEBUG, "{0}:LoadCache ... completed", Environment.TickCount);

            return lc;
        }

        /// <summary>
        /// Mirrors LoadCacheFromFile. FileMode.Create overwrites an existing file of the same name,
        /// and serialization errors are only logged, which can leave a partial file.
        /// </summary>
        private void SaveToCacheFile(string fileName, LibraryCollection lc)
        {
            if (binaryCacheFormat == true)
            {
                logger.Log(LogLevel.DEBUG, "{0}:SaveToCacheFile:Binary:{1} ... started", Environment.TickCount, fileName);

                FileStream writer = new FileStream(Path.Combine(CacheFolder, fileName), FileMode.Create);
                XmlSerializer serializer = new XmlSerializer(typeof(List<LibraryContainer>));
                try
                {
                    serializer.Serialize(writer, lc.Items);
                }
                catch (Exception e)
                {
                    logger.Log(LogLevel.CRITICAL, e);
                }
                writer.Close();
            }
            else
            {
                logger.Log(LogLevel.DEBUG, "{0}:SaveToCacheFile:Xml:{1} ... started", Environment.TickCount, fileName);

                XmlSerializer ser = new XmlSerializer(typeof(LibraryCollection));
                Stream fs = new FileStream(Path.Combine(CacheFolder, fileName), FileMode.Create, FileAccess.Write);

                try
                {
                    ser.Serialize(fs, lc);
                }
                catch (Exception e)
                {
                    logger.Log(LogLevel.CRITICAL, e);
                }
                fs.Close();
            }

            logger.Log(LogLevel.DEBUG, "{0}:SaveToCacheFile ... completed", Environment.TickCount);
        }

        /// <summary>
        /// targetFiles is a DirectoryInfo search pattern, and a file whose name equals
        /// exceptionfile is kept. With string.Empty as the exception, every match is deleted.
        /// </summary>
        private void DeleteCacheFiles(string targetFiles, string exceptionfile)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(CacheFolder);
            FileInfo[] fi = dirInfo.GetFiles(targetFiles);
            foreach (FileInfo fileInfo in fi)
            {
                if (fileInfo.Name != exceptionfile)
                {
                    File.Delete(Path.Combine(CacheFolder, fileInfo.Name));
                }
            }
        }

        /// <summary>
        /// Deletes this server's cache files last written more than ExpirationDays ago. With 7, a
        /// file from 8 days ago is removed and one from 6 days ago stays. Zero or negative keeps
        /// everything.
        /// </summary>
        private void DeleteExpiredCache(Server server)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(CacheFolder);
            FileInfo[] fi = dirInfo.GetFiles(GenerateCacheFileNameForSearch(server));
            foreach (FileInfo fileInfo in fi)
            {
                if (ExpirationDays > 0)
                {
                    DateTime dt = fileInfo.LastWriteTime;
                    if (dt.CompareTo(DateTime.Now.Subtract(TimeSpan.FromDays(ExpirationDays))) < 0)
                    {
                        File.Delete(Path.Combine(CacheFolder, fileInfo.Name));
                    }
                }
            }
        }

        #region Aggregate Thread Treatment

        /// <summary>
        /// The thread delegate ignores its argument and passes the captured ti to ThreadProc. Each
        /// entry gets fresh cancel and exit events and the completion handler.
        /// </summary>
        private ThreadInfo CreateThreadInfo(Server server)
        {
            ThreadInfo ti = new ThreadInfo();
            ti.MyServer = server;
            ParameterizedThreadStart pts = new ParameterizedThreadStart(a => ThreadProc(ti));
            ti.MyThread = new Thread(pts);
            ti.CancelEvent = new ManualResetEvent(false);
            ti.ExitEvent = new AutoResetEvent(false);
            ti.ThreadCompleted += new EventHandler(ThreadProc_ThreadCompleted);

            return ti;
        }

        /// <summary>
        /// A fresh ThreadInfo is needed after StopThread, because that sets MyThread to null and
        /// this method then throws.
        /// </summary>
        private void StartThread(ThreadInfo ti)
        {
            if (ti.MyThread == null)
            {
                throw new ArgumentNullException();
            }

            if (ti.MyThread.IsAlive == true)
            {
                return;
            }

            // As a background thread it does not keep the process alive. Both events are reset so
            // an earlier signal cannot cancel the new run at once.
            ti.MyThread.IsBackground = true;
            ti.MyThread.Priority = ThreadPriority.Lowest;
            ti.CancelEvent.Reset();
            ti.ExitEvent.Reset();
            ti.MyThread.Start();
        }

        /// <summary>
        /// Resolves the server again by device name. If none is found, it still raises completion
        /// so the queue moves on. The scan is always a full one with no cache path, because result
        /// stays false.
        /// </summary>
        private void ThreadProc(object param)
        {
            ThreadInfo ti = (ThreadInfo)param;

            Server server = serverManager.FindByUDN(ti.MyServer.UniqueDeviceName);
            if (server == null)
            {
                ti.RaiseCompletedEvent();
                return;
            }

            bool result = false;

            logger.Log(LogLevel.DEBUG, "LibraryAggregation.ThreadProc ... started [{0}]", ti.MyServer.InternalDevice.FriendlyName);

            LibraryCollection collection = new LibraryCollection();
            // The per-scan collection is linked to the shared one through Parent.
            collection.Parent = totalCollection;
            if (result == false)
            {
                UpdateCollectionItems(ref collection, ti.MyServer, server, aggregationLibraryType, string.Empty, false, result, ti.CancelEvent);
            }

            if (ti.CancelEvent.WaitOne(0) == false)
            {
                logger.Log(LogLevel.DEBUG, "LibraryAggregation.ThreadProc ... completed [{0} Items:{1}]", ti.MyServer.InternalDevice.FriendlyName, collection.Items.Count);
            }
            else
            {
                logger.Log(LogLevel.DEBUG, "LibraryAggregation.ThreadProc ... canceled/error finished [{0}]", ti.MyServer.InternalDevice.FriendlyName);
            }

            ti.RaiseCompletedEvent();
        }

        /// <summary>
        /// Finds the finished entry, where sender must equal its ThreadInfo, removes it, raises
        /// OneAggregationUpdated and stops it. Then, if no worker remains, it starts the next
        /// queued entry.
        /// </summary>
        private void ThreadProc_ThreadCompleted(object sender, EventArgs e)
        {
            ThreadInfo ti;
            lock (threadList)
            {
                ti = threadList.FirstOrDefault(ts => ts.Equals(sender));
                if (ti != null)
                {
                    threadList.Remove(ti);
                    if (OneAggregationUpdated != null)
                    {
                        OneAggregationUpdated(this, new EventArgs());
                    }
                    StopThread(ti);
                    ti.MyThread = null;
                    ti = null;
                }

                // The next entry joins the running list under the same lock, and only while no
                // other worker runs, so at most one scan is active at a time.
                if ((singleThreadMode == true) &&
                    (threadList.Count == 0))
                {
                    lock (threadQueue)
                    {
                        // Dequeues until it finds an entry with a valid server. For example, queue
                        // [A invalid, B] drops A and starts B. If all are invalid, the queue
                        // empties and nothing starts.
                        do
                        {
                            ti = null;
                            if (threadQueue.Count <= 0)
                            {
                                break;
                            }
                            ti = threadQueue.Dequeue();
                        } while ((ti.MyServer == null) ||
                                (ti.MyServer.IsValid() == false));

                        if (ti != null)
                        {
                            threadList.Add(ti);
                            StartThread(ti);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets the cancel event, waits up to 5000 ms for the exit event and aborts the thread if
        /// it is not signalled. After a 100 ms pause it resets both events. An entry with no thread
        /// is left untouched.
        /// </summary>
        private void StopThread(ThreadInfo ti)
        {
            if (ti.MyThread != null)
            {
                ti.CancelEvent.Set();
                bool res = ti.ExitEvent.WaitOne(5000);
                if (res == false)
                {
                    ti.MyThread.Abort();
                }
                Thread.Sleep(100);
                ti.CancelEvent.Reset();
                ti.ExitEvent.Reset();
                ti.MyThread = null;
            }
        }

        #endregion

    }
}

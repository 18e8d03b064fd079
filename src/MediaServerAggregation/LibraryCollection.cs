using System;
using System.Collections.Generic;
using System.Linq;
using MediaController.Common;
using UPNPAVTOOLKITlib;
using System.Xml.Serialization;
using MediaController.Utils;

namespace MediaController.MediaServerAggregation
{
    /// <summary>
    /// Repreasents library container. This can be layerd by using parent property.
    /// </summary>
    public class LibraryCollection
    {
        ILog logger = FileLogger.Instance;

        /// <summary>
        /// Cursor at the last hit. FindItem starts searching just after it, and AddItemToLibrary
        /// inserts just after it, so recently added items are found on the first probe.
        /// </summary>
        int lastFindItemIndex;

        /// <summary>
        /// Called after item was added.
        /// </summary>
        public event EventHandler<LibraryAggregationEventArgs> ItemAdded;

        /// <summary>
        /// Called after item was removed.
        /// </summary>
        public event EventHandler<LibraryAggregationEventArgs> ItemRemoved;

        /// <summary>
        /// Called after item of specified server was cleared.
        /// </summary>
        public event EventHandler ServerItemCleared;

        /// <summary>
        /// Called after all item was cleared.
        /// </summary>
        public event EventHandler AllItemCleared;


        /// <summary>
        /// parent library container
        /// </summary>
        [XmlIgnore]
        public LibraryCollection Parent { get; set; }

        /// <summary>
        /// if True, adds only unique item
        /// </summary>
        [XmlIgnore]
        public bool CheckUniqueItem { get; set; }

        /// <summary>
        /// all item in this collection
        /// </summary>
        [XmlElement]
        public List<LibraryContainer> Items { get; set; }

        /// <summary>
        /// Initialize instance
        /// </summary>
        public LibraryCollection()
        {
                // -1 makes the first insert go to index 0 and the first search start at index 0.
                lastFindItemIndex = -1;
                Parent = null;
                CheckUniqueItem = false;
                Items = new List<LibraryContainer>();
        }

        /// <summary>
        /// Add new item to library
        /// </summary>
        public void AddItem(LibraryContainer lc)
        {
            // adds to self
            if (!CheckUniqueItem)
                AddItemToLibrary(lc);
            else
                AddUniqueItem(lc);

            // notify upper
            if (Parent != null)
                Parent.AddItem(lc);
        }

        /// <summary>
        /// Remove specified item from library
        /// </summary>
        public void RemoveItem(LibraryContainer lc)
        {
            // removes from self
            RemoveItemFromLibrary(lc);

            // notify upper
            if (Parent != null)
                Parent.RemoveItem(lc);
        }

        /// <summary>
        /// Get all music item in this library
        /// </summary>
        public List<LibraryContainer> GetMusicItem()
        {
            // Filters the list under the lock on Items, so an item added meanwhile waits.
            lock (Items)
            {
                return Items.Where(lc => lc.IsMusicItem).ToList();
            }
        }

        /// <summary>
        /// Get all video item in this library
        /// </summary>
        public List<LibraryContainer> GetVideoItem()
        {
            lock (Items)
            {
                return Items.Where(lc => lc.IsVideoItem).ToList();
            }
        }

        /// <summary>
        /// Get all photo item in this library
        /// </summary>
        public List<LibraryContainer> GetPhotoItem()
        {
            lock (Items)
            {
                return Items.Where(lc => lc.IsPhotoItem).ToList();
            }
        }

        /// <summary>
        /// Add specified collection instance to this library
        /// </summary>
        public void AddCollection(LibraryCollection collection)
        {
            logger.Log(LogLevel.DEBUG, "{0}:LibraryCollection.AddCollection - Enter", Environment.TickCount);
            // adds to self
            if (CheckUniqueItem)
            {
                // Each incoming item is checked against the whole list, so adding m items to n
                // costs about n times m comparisons.
                foreach (LibraryContainer lc in collection.Items)
                    AddUniqueItem(lc);
                logger.Log(LogLevel.DEBUG, "{0}:LibraryCollection.AddCollection - Added unique item", Environment.TickCount);
            }
            else
            {
                foreach (LibraryContainer lc in collection.Items)
                    AddItemToLibrary(lc);
                logger.Log(LogLevel.DEBUG, "{0}:LibraryCollection.AddCollection - Added new item", Environment.TickCount);
            }

            // notify upper
            if (Parent != null)
                Parent.AddCollection(collection);
        }

        /// <summary>
        /// Updates item
        /// </summary>
        public bool UpdateItem(IUPnPObject obj)
        {
            lock (Items)
            {
                // FindItem moves the cursor, which is why it is called inside the lock.
                LibraryContainer lc = FindItem(obj.Id);
                if (lc != null)
                {
                    // Only the UPnP object is replaced; both paths keep their values.
                    lc.InternalObject = obj;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Updates item
        /// </summary>
        public bool UpdateItem(IUPnPObject obj, string path, bool inStorageFolder)
        {
            lock (Items)
            {
                LibraryContainer lc = FindItem(obj.Id);
                if (lc != null)
                {
                    lc.InternalObject = obj;
                    // The flag selects which path is set; the other path is left untouched.
                    if (inStorageFolder)
                        lc.StoragePath = path;
                    else
                        lc.LibraryPath = path;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Updates item
        /// </summary>
        public bool UpdateItem(string id, string path, bool inStorageFolder)
        {
            lock (Items)
            {
                LibraryContainer lc = FindItem(id);
                if (lc != null)
                {
                    if (inStorageFolder)
                        lc.StoragePath = path;
                    else
                        lc.LibraryPath = path;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gets library container of specified item id. If not found, null is returns.
        /// </summary>
        /// <param name="id">target id string</param>
        /// <returns>found library container</returns>
        public LibraryContainer FindItem(string id)
        {
            // An empty list returns at once; otherwise the index math below would read Items[0].
            if(Items.Count == 0)
                return null;
            // The search starts after the last hit and wraps around. With 5 items and the last hit
            // at 2, the probe order is 3, 4, 0, 1, 2.
            int index = lastFindItemIndex + 1;
            if (Items.Count - 1 < index)
                index = 0;

            int pos = index;
            do
            {
                // Every stored item must have a non-null Id.
                if (Items[index].Id.Equals(id))
                {
                    lastFindItemIndex = index;
                    return Items[index];
                }
                index ++;
                if (Items.Count - 1 < index)
                    index = 0;
            } while (index != pos);

            // Every item was probed once without a match.
            return null;
        }

        /// <summary>
        /// checks if specified library container object is unique in this library
        /// </summary>
        /// <param name="item">target item to be checked</param>
        /// <returns>true if target item is not exist in library. otherwise false</returns>
        public bool UniqueItem(LibraryContainer item)
        {
            // Uniqueness is judged by UniqueTag, not by Id, with a linear scan.
            return Items.FirstOrDefault(lc => lc.UniqueTag.Equals(item.UniqueTag)) == null;
        }

        /// <summary>
        /// remove all item of specified server
        /// </summary>
        /// <param name="udn">server udn</param>
        public void ClearServerItems(string udn)
        {
            ClearServerItemsFromLibrary(udn, false);
        }

        /// <summary>
        /// remove all item of specified server
        /// </summary>
        /// <param name="udn">server udn</param>
        public void SilentClearServerItems(string udn)
        {
            ClearServerItemsFromLibrary(udn, true);
        }

        /// <summary>
        /// Clears all item in this library
        /// </summary>
        public void ClearAllItems()
        {
            ClearAllItemsFromLibrary(false);
        }

        /// <summary>
        /// Clears all item in this library
        /// </summary>
        public void SilentClearAllItems()
        {
            ClearAllItemsFromLibrary(true);
        }

        /// <summary>
        /// adds item if is not exist in library
        /// </summary>
        /// <param name="item">item to be added</param>
        private bool AddUniqueItem(LibraryContainer item)
        {
            // The check and the insert share the lock on Items, so two threads cannot both add the
            // same tag.
            lock (Items)
            {
                if( UniqueItem(item) )
                {
                    AddItemToLibrary(item);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// adds item to self
        /// </summary>
        /// <param name="item">item to be added</param>
        private void AddItemToLibrary(LibraryContainer item)
        {
            lock (Items)
            {
                // Pre-increment inserts right after the cursor and moves the cursor onto the new
                // item. With the cursor at 2, the item goes to index 3 and the cursor becomes 3,
                // so list order is not arrival order.
                Items.Insert(++lastFindItemIndex, item);
            }

            // The event is raised outside this lock; for a unique add it runs inside AddUniqueItem's.
            if (ItemAdded != null)
                ItemAdded(this, new LibraryAggregationEventArgs(item, null));
        }

        /// <summary>
        /// removes specified item from self
        /// </summary>
        /// <param name="item">item to be removed</param>
        private void RemoveItemFromLibrary(LibraryContainer item)
        {
            lock (Items)
            {
                // The cursor steps back after any successful removal, whatever the removed
                // position. This keeps it at most Count - 1, so the next insert at cursor + 1
                // stays in range.
                if (Items.Remove(item))
                {
                    lastFindItemIndex--;
                    if (lastFindItemIndex < -1)
                        lastFindItemIndex = -1;
                }
            }
            // ItemRemoved fires even when the item was not in the list.
            if (ItemRemoved != null)
                ItemRemoved(this, new LibraryAggregationEventArgs(null, item));
        }

        /// <summary>
        /// remove all item of specified server
        /// </summary>
        /// <param name="udn">server udn</param>
        private void ClearServerItemsFromLibrary(string udn, bool silent)
        {
            lock (Items)
            {
                // Walking backwards keeps RemoveAt from shifting entries that are still to be
                // visited.
                for (int i = Items.Count - 1; 0 <= i; i--)
                {
                    // Items without a server are always kept.
                    if (Items[i].Server != null && Items[i].Server.UniqueDeviceName.Equals(udn))
                    {
                        Items.RemoveAt(i);
                        // A removal at or before the cursor shifts the cursor's item down by one,
                        // so the cursor follows it.
                        if (i <= lastFindItemIndex)
                        {
                            lastFindItemIndex--;
                            if (lastFindItemIndex < -1)
                                lastFindItemIndex = -1;
                        }
                    }
                }
            }
            // The silent variants remove the same items and only skip the event.
            if (ServerItemCleared != null && !silent)
                ServerItemCleared(this, new EventArgs());
        }

        /// <summary>
        /// Clears all item in this library
        /// </summary>
        private void ClearAllItemsFromLibrary(bool silent)
        {
            lock (Items)
            {
                Items.Clear();
                // An empty list must restart the cursor at -1, so the next insert goes to index 0.
                lastFindItemIndex = -1;
            }

            if (AllItemCleared != null && !silent)
                AllItemCleared(this, new EventArgs());
        }
    }
}

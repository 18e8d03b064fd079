/*
 * Event data carrying a new and an old LibraryContainer. The parameterless constructor leaves both
 * null, and either may be set later.
 */
using System;
using MediaController.MediaServer;
using MediaController.Common;

namespace MediaController.MediaServerAggregation
{
    public class LibraryAggregationEventArgs : EventArgs
    {
        public LibraryAggregationEventArgs()
        {

        }

        public LibraryAggregationEventArgs(LibraryContainer newItem, LibraryContainer oldItem)
        {
            this.NewItem = newItem;
            this.OldItem = oldItem;
        }

        public LibraryContainer NewItem { get; set; }
        public LibraryContainer OldItem { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;

namespace MediaController.Common
{
    /// <summary>
    /// A server object to play, and the position reached in it.
    /// </summary>
    public class PlayListItem
    {
        public PlayListItem(LibraryContainer libraryContainer)
        {
            LibraryContainer = libraryContainer;
            CurrentPosition = new PlayListItemPosition(TimeSpan.Zero, TimeSpan.Zero);
        }

        public LibraryContainer LibraryContainer { get; private set; }

        /// <summary>
        /// Where play stood when the item was paused; resuming seeks there.
        /// </summary>
        public PlayListItemPosition CurrentPosition { get; set; }

        /// <summary>
        /// A new list, at each call, of the resolutions of the object's res entries.
        /// </summary>
        public List<Resolution> AllSupportedResolutions()
        {
            var resolutions = new List<Resolution>();
            var obj = LibraryContainer.InternalObject;
            for (int i = 0; obj.GetPropertyString("res", i).Length > 0; i++)
            {
                int bitrate;
                int.TryParse(obj.GetPropertyString("res@bitrate", i), out bitrate);
                string[] size = obj.GetPropertyString("res@resolution", i).Split('x');
                int width = 0, height = 0;
                if (size.Length == 2)
                {
                    int.TryParse(size[0], out width);
                    int.TryParse(size[1], out height);
                }
                resolutions.Add(new Resolution
                {
                    Protocol = obj.GetPropertyString("res@protocolInfo", i),
                    Url = new Uri(obj.GetPropertyString("res", i).Trim()),
                    Duration = obj.GetPropertyTimeSpan("res@duration", i),
                    Bitrate = bitrate,
                    Size = new Size(width, height)
                });
            }
            return resolutions;
        }
    }
}

using System;
using System.Linq;

namespace MediaController.Utils
{
    /// <summary>
    /// Represents a derialized device from the list
    /// </summary>
    public class DeviceConfig
    {
        /// <summary>
        /// Device UDN or a Magic UDN identifying the device.
        /// Can be one of the following:
        ///     * Full UPnP UDN
        ///     * 8-Byte MSSV
        /// </summary>
        public string UniqueDeviceName { get; set; }

        /// <summary>
        /// The display name to be used while showing this device on a display.
        /// </summary>
        public string DisplayName { get; set; }      

        /// <summary>
        /// Command this device is part of, eg: Renderers/MediaServers
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Control Property. Used by calle to mark the state of the device.
        /// </summary>
        public bool IsMarked { get; set; }
    }
}

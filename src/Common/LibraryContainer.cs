using System;
using MediaController.MediaServer;
using UPNPAVTOOLKITlib;

namespace MediaController.Common
{
    /// <summary>
    /// One object of a media server: a container or an item.
    /// </summary>
    public class LibraryContainer
    {
        public LibraryContainer(Server server, IUPnPObject obj)
        {
            Server = server;
            InternalObject = obj;
            Id = obj.Id;
        }

        public Server Server { get; set; }

        public IUPnPObject InternalObject { get; set; }

        /// <summary>
        /// The object's id to begin with; a reference item takes the id of the item it refers to.
        /// </summary>
        public string Id { get; set; }

        public string Title
        {
            get { return InternalObject.Title; }
        }

        public bool IsContainer
        {
            get { return IsClass("object.container"); }
        }

        public bool IsMusicItem
        {
            get { return IsClass("object.item.audioItem"); }
        }

        public bool IsVideoItem
        {
            get { return IsClass("object.item.videoItem"); }
        }

        public bool IsPhotoItem
        {
            get { return IsClass("object.item.imageItem"); }
        }

        /// <summary>
        /// The object's DIDL-Lite.
        /// </summary>
        public string Metadata
        {
            get { return InternalObject.GetDIDLLite(); }
        }

        /// <summary>
        /// Two objects with the same server and id are the same item.
        /// </summary>
        public string UniqueTag
        {
            get { return (Server == null ? string.Empty : Server.UniqueDeviceName) + "/" + Id; }
        }

        public string LibraryPath { get; set; }

        public string StoragePath { get; set; }

        private bool IsClass(string upnpClass)
        {
            string objectClass = InternalObject.Class;
            return objectClass == upnpClass || objectClass.StartsWith(upnpClass + ".", StringComparison.Ordinal);
        }
    }
}

namespace MediaController.MediaServer
{
    /// <summary>
    /// A container that a validator lets through, as listed in Resources/Containers.xml.
    /// </summary>
    internal class ContainerInfo
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public bool IsAlbum { get; set; }
        public bool IsTop { get; set; }
        /// <summary>
        /// "Album" or "Artist" searches that property of the container's items; anything else the title.
        /// </summary>
        public string SearchKey { get; set; }
    }
}

/*
 * Flag set of library object kinds; each non-zero member has its own bit, so kinds combine with
 * bitwise OR.
 */
using System;
using System.Xml.XPath;

namespace MediaController.Common
{
    // Useful for building enumerable lists of types.
    [Flags]
    public enum LibraryObjectType
    {
        /// <summary>
        /// None is zero, so it matches no bit.
        /// </summary>
        None = 0x00000000,
        AudioItem = 0x00000001,
        VideoItem = 0x00000002,
        ImageItem = 0x00000004,
        PlaylistItem = 0x00000008,
        Container = 0x00000010,
        MusicAlbumContainer = 0x00000020,
        PhotoAlbumContainer = 0x00000040,
        FolderContainer = 0x00000080,
        RootContainer = 0x00000100,
    }
}

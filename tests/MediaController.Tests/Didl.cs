/*
 * Builds LibraryContainer objects for tests by parsing DIDL-Lite text through the toolkit's
 * UPnPObjectCollectionClass.
 */
using System.Collections.Generic;
using System.Linq;
using MediaController.Common;
using MediaController.MediaServer;
using UPNPAVTOOLKITlib;

namespace MediaController.Tests
{
    /// <summary>
    /// Library objects of a server, made from DIDL-Lite elements.
    /// </summary>
    static class Didl
    {
        public static List<LibraryContainer> Objects(Server server, params string[] elements)
        {
            var collection = new UPnPObjectCollectionClass();
            // Wraps the elements in a root that declares the default, dc and upnp namespaces they
            // use.
            collection.Init("<DIDL-Lite xmlns=\"urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\">"
                + string.Concat(elements) + "</DIDL-Lite>");
            return collection.Cast<IUPnPObject>().Select(o => new LibraryContainer(server, o)).ToList();
        }

        /// <summary>
        /// The id doubles as the title. Each protocolInfo becomes one res with a fixed 0:03:05
        /// duration (185 seconds) and a URL from the string's hash code, so a protocol string keeps
        /// the same URL within a run.
        /// </summary>
        public static string Item(string id, string upnpClass, params string[] res)
        {
            return string.Format("<item id=\"{0}\" parentID=\"0\"><dc:title>{0}</dc:title><upnp:class>{1}</upnp:class>{2}</item>", id, upnpClass,
                string.Concat(res.Select(r => string.Format("<res protocolInfo=\"{0}\" duration=\"0:03:05.000\">http://127.0.0.1/{1}</res>", r, r.GetHashCode()))));
        }
    }
}

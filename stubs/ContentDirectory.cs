// Stand-in for the content directory part of the Windows COM library UPNPAVTOOLKITlib: browsing
// and searching a stand-in media server, and parsing DIDL-Lite into objects, with only the members
// that the project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace UPNPAVTOOLKITlib
{
    public interface IUPnPDevice
    {
        string FriendlyName { get; }
        string ModelName { get; }
    }

    public interface IUPnPObject
    {
        string Id { get; }
        string ParentID { get; }
        string Class { get; }
        string Title { get; }
        /// <summary>The index-th value of a property such as "upnp:artist", "@refID" or "res@duration"; empty where there is none.</summary>
        string GetPropertyString(string name, int index);
        /// <summary>This object as a DIDL-Lite document.</summary>
        string GetDIDLLite();
    }

    /// <summary>DIDL-Lite names and the property values of one object element.</summary>
    internal static class Didl
    {
        internal static readonly XNamespace Ns = "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/";
        internal static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
        internal static readonly XNamespace Upnp = "urn:schemas-upnp-org:metadata-1-0/upnp/";

        /// <summary>
        /// The values of a property, in document order: "@a" is an attribute of the object, "p:n"
        /// its child elements, "p:n@a" their attribute; a missing attribute gives null.
        /// </summary>
        internal static IEnumerable<string> Values(XElement obj, string name)
        {
            int at = name.IndexOf('@');
            string element = at < 0 ? name : name.Substring(0, at);
            IEnumerable<XElement> targets = element.Length == 0 ? new[] { obj } : obj.Elements(Name(element));
            return at < 0 ? targets.Select(e => e.Value) : targets.Select(e => (string)e.Attribute(name.Substring(at + 1)));
        }

        static XName Name(string qualified)
        {
            string[] parts = qualified.Split(':');
            if (parts.Length == 1)
                return Ns + parts[0];
            return (parts[0] == "dc" ? Dc : parts[0] == "upnp" ? Upnp : Ns) + parts[1];
        }

        internal static string Document(IEnumerable<XElement> objects)
        {
            return new XElement(Ns + "DIDL-Lite",
                new XAttribute(XNamespace.Xmlns + "dc", Dc),
                new XAttribute(XNamespace.Xmlns + "upnp", Upnp),
                objects).ToString(SaveOptions.DisableFormatting);
        }
    }

    internal class UPnPObject : IUPnPObject
    {
        readonly XElement element;

        internal UPnPObject(XElement element)
        {
            this.element = element;
        }

        public string Id { get { return GetPropertyString("@id", 0); } }
        public string ParentID { get { return GetPropertyString("@parentID", 0); } }
        public string Class { get { return GetPropertyString("upnp:class", 0); } }
        public string Title { get { return GetPropertyString("dc:title", 0); } }

        public string GetPropertyString(string name, int index)
        {
            return Didl.Values(element, name).ElementAtOrDefault(index) ?? string.Empty;
        }

        public string GetDIDLLite()
        {
            return Didl.Document(new[] { element });
        }
    }

    public class UPnPObjectCollectionClass : IEnumerable
    {
        List<IUPnPObject> objects = new List<IUPnPObject>();

        public void Init(string bstrDIDLLite)
        {
            try
            {
                objects = XDocument.Parse(bstrDIDLLite).Root.Elements().Select(e => (IUPnPObject)new UPnPObject(e)).ToList();
            }
            catch (XmlException e)
            {
                throw new COMException("Invalid DIDL-Lite: " + e.Message);
            }
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class ContentDirectoryClass
    {
        UPNPLib.StandInDevice server;

        static readonly Regex term = new Regex(
            @"\G\s*(?<property>[\w:@]+)\s+(?<op>derivedfrom|contains|exists|=)\s+(?:""(?<text>(?:[^""\\]|\\.)*)""|(?<flag>true|false))\s*(?<and>and\s)?",
            RegexOptions.IgnoreCase);

        public void Init(IUPnPDevice pDevice)
        {
            server = UPNPLib.StandInDevice.Of(pDevice);
        }

        /// <summary>
        /// bstrFilter is ignored in this stub in Browse and Search, which return every property of
        /// each object, unlike a UPnP ContentDirectory, which returns only the properties the
        /// filter names, or all of them for "*".
        /// </summary>
        public void Browse(string bstrObjectID, string bstrBrowseFlag, string bstrFilter, uint ulStartingIndex, uint ulRequestedCount, string bstrSortCriteria,
            ref string pbstrResult, ref uint pulNumberReturned, ref uint pulTotalMatches, ref uint pulUpdateID)
        {
            List<XElement> all = Server().Objects;
            XElement obj = Find(all, bstrObjectID);
            if (bstrBrowseFlag == "BrowseMetadata")
                Page(new List<XElement> { obj }, 0, 1, string.Empty, ref pbstrResult, ref pulNumberReturned, ref pulTotalMatches, ref pulUpdateID);
            else if (bstrBrowseFlag == "BrowseDirectChildren")
                Page(Children(all, bstrObjectID).ToList(), ulStartingIndex, ulRequestedCount, bstrSortCriteria, ref pbstrResult, ref pulNumberReturned, ref pulTotalMatches, ref pulUpdateID);
            else
                throw new COMException("Invalid BrowseFlag " + bstrBrowseFlag);
        }

        public void Search(string bstrContainerID, string bstrSearchCriteria, string bstrFilter, uint ulStartingIndex, uint ulRequestedCount, string bstrSortCriteria,
            ref string pbstrResult, ref uint pulNumberReturned, ref uint pulTotalMatches, ref uint pulUpdateID)
        {
            List<XElement> all = Server().Objects;
            Find(all, bstrContainerID);
            Func<XElement, bool> criteria = Criteria(bstrSearchCriteria);
            var matches = new List<XElement>();
            var parents = new Queue<string>(new[] { bstrContainerID });
            while (parents.Count > 0)
            {
                foreach (XElement child in Children(all, parents.Dequeue()))
                {
                    if (criteria(child))
                        matches.Add(child);
                    parents.Enqueue((string)child.Attribute("id"));
                }
            }
            Page(matches, ulStartingIndex, ulRequestedCount, bstrSortCriteria, ref pbstrResult, ref pulNumberReturned, ref pulTotalMatches, ref pulUpdateID);
        }

        UPNPLib.StandInDevice Server()
        {
            if (server == null)
                throw new COMException("ContentDirectory is not initialised");
            return UPNPLib.StandInDevice.Of(server);
        }

        static XElement Find(List<XElement> all, string id)
        {
            XElement obj = all.FirstOrDefault(o => (string)o.Attribute("id") == id);
            if (obj == null)
                throw new COMException("No such object " + id);
            return obj;
        }

        static IEnumerable<XElement> Children(List<XElement> all, string id)
        {
            return all.Where(o => (string)o.Attribute("parentID") == id && (string)o.Attribute("id") != id);
        }

        /// <summary>
        /// Sorts by the given properties ("+dc:title,-upnp:album"), then gives the page from the
        /// starting index, the requested count of objects, 0 meaning all.
        /// </summary>
        static void Page(List<XElement> matches, uint start, uint count, string sort,
            ref string result, ref uint returned, ref uint total, ref uint updateID)
        {
            IEnumerable<XElement> sorted = matches;
            foreach (string key in (sort ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Reverse())
            {
                string property = key.TrimStart('+', '-');
                Func<XElement, string> value = o => Didl.Values(o, property).FirstOrDefault() ?? string.Empty;
                sorted = key.StartsWith("-")
                    ? sorted.OrderByDescending(value, StringComparer.InvariantCultureIgnoreCase)
                    : sorted.OrderBy(value, StringComparer.InvariantCultureIgnoreCase);
            }
            List<XElement> page = sorted.Skip((int)start).Take(count == 0 ? int.MaxValue : (int)count).ToList();
            result = Didl.Document(page);
            returned = (uint)page.Count;
            total = (uint)matches.Count;
            // Always 1 in this stub, unlike a UPnP ContentDirectory, whose update id changes
            // whenever its content changes.
            updateID = 1;
        }

        /// <summary>
        /// Reads criteria of terms joined by "and": "property derivedfrom|contains|= "text"" with \"
        /// and \\ escapes, or "property exists true|false"; "*" matches everything.
        /// </summary>
        static Func<XElement, bool> Criteria(string text)
        {
            // This stub accepts only terms joined by "and" using derivedfrom, contains, exists and
            // =; the "or", parentheses and other operators such as != or doesNotContain that UPnP
            // search criteria allow throw a COMException here.
            var terms = new List<Func<XElement, bool>>();
            int position = 0;
            bool more = text.Trim() != "*";
            while (more)
            {
                Match m = term.Match(text, position);
                if (!m.Success)
                    throw new COMException("Cannot process the search criteria: " + text);
                string property = m.Groups["property"].Value;
                string op = m.Groups["op"].Value.ToLowerInvariant();
                if ((op == "exists") != m.Groups["flag"].Success)
                    throw new COMException("Cannot process the search criteria: " + text);
                string value = Regex.Replace(m.Groups["text"].Value, @"\\(.)", "$1");
                bool flag = m.Groups["flag"].Success && bool.Parse(m.Groups["flag"].Value);
                terms.Add(o =>
                {
                    IEnumerable<string> values = Didl.Values(o, property).Where(v => v != null);
                    switch (op)
                    {
                        case "exists":
                            return values.Any() == flag;
                        case "derivedfrom":
                            return values.Any(v => v.Equals(value, StringComparison.OrdinalIgnoreCase) || v.StartsWith(value + ".", StringComparison.OrdinalIgnoreCase));
                        case "contains":
                            return values.Any(v => v.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0);
                        default:
                            return values.Any(v => v.Equals(value, StringComparison.OrdinalIgnoreCase));
                    }
                });
                position = m.Index + m.Length;
                more = m.Groups["and"].Success;
                if (!more && position != text.Length)
                    throw new COMException("Cannot process the search criteria: " + text);
            }
            return o => terms.All(t => t(o));
        }
    }
}

using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.IO;
using System.Text.RegularExpressions;
using UPNPLib;

namespace MediaController.Utils
{
    /// <summary>
    /// Helpers for device names and addresses, URLs, DIDL-Lite text and file names.
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// An '&amp;' that starts no entity, and characters that XML 1.0 does not allow.
        /// </summary>
        static Regex invalidDIDLLite = new Regex(@"&(?!(?:amp|lt|gt|quot|apos|#[0-9]+|#x[0-9a-fA-F]+);)|[\x00-\x08\x0B\x0C\x0E-\x1F]", RegexOptions.Compiled);

        /// <summary>
        /// The name shown for a device: its friendly name without surrounding white space.
        /// </summary>
        public static string FormatFriendlyName(string friendlyName)
        {
            return (friendlyName ?? string.Empty).Trim();
        }

        /// <summary>
        /// The device's address, from the host of its description URL.
        /// </summary>
        public static IPAddress GetDeviceIPAddress(UPNPAVTOOLKITlib.IUPnPDevice device)
        {
            string host = DescriptionUrl(device).Host;
            IPAddress address;
            return IPAddress.TryParse(host, out address) ? address : Dns.GetHostAddresses(host).First();
        }

        /// <summary>
        /// True when a TCP connection to the host and port of the device's description URL succeeds
        /// within a second.
        /// </summary>
        public static bool IsDeviceAccessible(UPNPAVTOOLKITlib.IUPnPDevice device)
        {
            using (TcpClient socket = new TcpClient())
            {
                try
                {
                    Uri uri = DescriptionUrl(device);
                    IAsyncResult result = socket.BeginConnect(uri.Host, uri.Port, null, null);
                    if (!result.AsyncWaitHandle.WaitOne(1000))
                        return false;
                    socket.EndConnect(result);
                    return true;
                }
                catch (SystemException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// The IPv4 address of the local interface whose id is the given Guid; the loopback address
        /// when no interface has that id, as for devices found on this machine under Mono.
        /// </summary>
        public static IPAddress GetIPAddressForInterface(Guid interfaceGuid)
        {
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                Guid id;
                if (Guid.TryParse(ni.Id, out id) && id == interfaceGuid)
                {
                    UnicastIPAddressInformation address = ni.GetIPProperties().UnicastAddresses
                        .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                    if (address != null)
                        return address.Address;
                }
            }
            return IPAddress.Loopback;
        }

        /// <summary>
        /// Undoes the XML escaping that some servers leave in their resource URLs, e.g. "&amp;amp;",
        /// and keeps the URL's own escapes, e.g. "%20", as a renderer must be sent them.
        /// </summary>
        public static string UrlCleanup(Uri url)
        {
            return WebUtility.HtmlDecode(url.OriginalString);
        }

        /// <summary>
        /// Makes a server's DIDL-Lite text parseable: escapes stray ampersands and drops characters
        /// that XML does not allow.
        /// </summary>
        public static string SanitizeDIDLLiteString(string didl)
        {
            return invalidDIDLLite.Replace(didl ?? string.Empty, m => m.Value == "&" ? "&amp;" : string.Empty);
        }

        /// <summary>
        /// Replaces each character that a file name may not hold.
        /// </summary>
        public static string ReplaceInvalidFileNameChars(string name, string replacement)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c.ToString(), replacement);
            }
            return name;
        }

        private static Uri DescriptionUrl(UPNPAVTOOLKITlib.IUPnPDevice device)
        {
            return new Uri(((IUPnPDeviceDocumentAccess)device).GetDocumentURL());
        }
    }
}

// Stand-in for the devices on the network: the renderers and media servers of the XML file that the
// environment variable UPNP_DEVICES names, read again at each find. There is one object per UDN in
// a process. A device that answers listens on a free TCP port of 127.0.0.1, which its description
// URL names; a device with answers="false" is found, but refuses connections and actions until it
// answers again on the same port.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace UPNPLib
{
    internal sealed class StandInDevice : UPnPDevice, UPNPAVTOOLKITlib.IUPnPDevice, IUPnPDeviceDocumentAccess
    {
        static readonly Dictionary<string, StandInDevice> devices = new Dictionary<string, StandInDevice>();

        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly int port;
        bool listening;
        List<XElement> objects = new List<XElement>();
        readonly Dictionary<int, UPNPAVTOOLKITlib.RendererInstance> instances = new Dictionary<int, UPNPAVTOOLKITlib.RendererInstance>();
        /// <summary>The renderer's volume and mute, which every connection shares.</summary>
        internal ushort Volume = 50;
        internal bool Mute;

        StandInDevice(string udn)
        {
            UniqueDeviceName = udn;
            listener.Start();
            listening = true;
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Accept();
        }

        public string Type { get; private set; }
        public string UniqueDeviceName { get; private set; }
        public string FriendlyName { get; private set; }
        public string Description { get; private set; }
        public string ModelName { get; private set; }
        public string ModelNumber { get; private set; }
        public string ManufacturerName { get; private set; }
        public UPnPServices Services { get; private set; }
        /// <summary>The renderer's sink protocolInfo list.</summary>
        public string Sink { get; private set; }

        public string GetDocumentURL()
        {
            return string.Format("http://127.0.0.1:{0}/description.xml", port);
        }

        /// <summary>
        /// Reads the devices file and gives its devices, creating the object of a new UDN and
        /// updating that of a known one.
        /// </summary>
        public static List<StandInDevice> Load()
        {
            string path = Environment.GetEnvironmentVariable("UPNP_DEVICES");
            var result = new List<StandInDevice>();
            if (string.IsNullOrEmpty(path))
                return result;

            foreach (XElement e in XDocument.Load(path).Root.Elements("device"))
            {
                StandInDevice device;
                lock (devices)
                {
                    string udn = (string)e.Attribute("udn");
                    if (!devices.TryGetValue(udn, out device))
                        devices[udn] = device = new StandInDevice(udn);
                }
                device.Apply(e);
                result.Add(device);
            }
            return result;
        }

        void Apply(XElement e)
        {
            lock (this)
            {
                Type = (string)e.Attribute("type");
                FriendlyName = (string)e.Attribute("friendlyName") ?? string.Empty;
                Description = (string)e.Attribute("description") ?? string.Empty;
                ModelName = (string)e.Attribute("modelName") ?? string.Empty;
                ModelNumber = (string)e.Attribute("modelNumber") ?? string.Empty;
                ManufacturerName = (string)e.Attribute("manufacturer") ?? string.Empty;
                Services = new UPnPServices(e.Elements("service").Select(s => new UPnPService((string)s.Attribute("type"))).ToList());
                Sink = ((string)e.Element("sink") ?? string.Empty).Trim();

                XElement didl = e.Element(UPNPAVTOOLKITlib.Didl.Ns + "DIDL-Lite");
                objects = didl == null ? new List<XElement>() : didl.Elements().ToList();
                if (!objects.Any(o => (string)o.Attribute("id") == "0"))
                {
                    objects.Insert(0, new XElement(UPNPAVTOOLKITlib.Didl.Ns + "container",
                        new XAttribute("id", "0"), new XAttribute("parentID", "-1"),
                        new XElement(UPNPAVTOOLKITlib.Didl.Dc + "title", FriendlyName),
                        new XElement(UPNPAVTOOLKITlib.Didl.Upnp + "class", "object.container")));
                }

                bool answers = (bool?)e.Attribute("answers") ?? true;
                if (answers && !listening)
                {
                    // Listens again on the port that the description URL names.
                    listener = new TcpListener(IPAddress.Loopback, port);
                    listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    listener.Start();
                    Accept();
                }
                else if (!answers && listening)
                {
                    listener.Stop();
                }
                listening = answers;
            }
        }

        void Accept()
        {
            TcpListener listener = this.listener;
            listener.BeginAcceptTcpClient(result =>
            {
                try
                {
                    listener.EndAcceptTcpClient(result).Close();
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    return;
                }
                Accept();
            }, null);
        }

        /// <summary>
        /// The stand-in device behind a device the project hands back; fails as an unreachable
        /// device would when it does not answer.
        /// </summary>
        internal static StandInDevice Of(object device)
        {
            var standIn = device as StandInDevice;
            if (standIn == null)
                throw new COMException("Not a device of the devices file");
            if (!standIn.listening)
                throw new COMException("The device does not answer: " + standIn.UniqueDeviceName);
            return standIn;
        }

        /// <summary>The server's DIDL-Lite objects, "0" being the root.</summary>
        internal List<XElement> Objects
        {
            get { lock (this) return objects; }
        }

        internal int AddInstance()
        {
            lock (instances)
            {
                int id = instances.Count == 0 ? 0 : instances.Keys.Max() + 1;
                instances[id] = new UPNPAVTOOLKITlib.RendererInstance();
                return id;
            }
        }

        internal UPNPAVTOOLKITlib.RendererInstance Instance(long id)
        {
            lock (instances)
            {
                UPNPAVTOOLKITlib.RendererInstance instance;
                if (id > int.MaxValue || !instances.TryGetValue((int)id, out instance))
                    throw new COMException("Invalid InstanceID " + id);
                return instance;
            }
        }
    }
}

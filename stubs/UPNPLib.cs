// Stand-in for the Windows COM library UPNPLib: the device finder and the device objects, with only
// the members that the project calls. The devices are StandInDevice objects read from the file
// that UPNP_DEVICES names; nothing is sent on the network.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;

namespace UPNPLib
{
    public interface IUPnPDevice
    {
        string UniqueDeviceName { get; }
        string FriendlyName { get; }
        string Description { get; }
        string ModelName { get; }
        string ModelNumber { get; }
        string ManufacturerName { get; }
        UPnPServices Services { get; }
    }

    public interface UPnPDevice : IUPnPDevice
    {
    }

    public interface IUPnPDeviceDocumentAccess
    {
        string GetDocumentURL();
    }

    public class UPnPService
    {
        internal UPnPService(string type)
        {
            ServiceTypeIdentifier = type;
        }

        public string ServiceTypeIdentifier { get; private set; }
    }

    public class UPnPServices : IEnumerable
    {
        readonly List<UPnPService> services;

        internal UPnPServices(List<UPnPService> services)
        {
            this.services = services;
        }

        public int Count
        {
            get { return services.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return services.GetEnumerator();
        }
    }

    public interface IUPnPDeviceFinderCallback
    {
        void DeviceAdded(int lFindData, UPnPDevice pDevice);
        void DeviceRemoved(int lFindData, string bstrUDN);
        void SearchComplete(int lFindData);
    }

    public interface IUPnPDeviceFinderAddCallbackWithInterface
    {
        void DeviceAddedWithInterface(int lFindData, UPnPDevice pDevice, ref Guid pguidInterface);
    }

    /// <summary>
    /// Finds the devices of the devices file. An asynchronous find reports each device of its type
    /// on a worker thread, then the devices that this finder reported before and that are gone from
    /// the file, then the end of the search.
    /// </summary>
    public class UPnPDeviceFinderClass
    {
        readonly List<StandInDevice> reported = new List<StandInDevice>();
        readonly Dictionary<int, KeyValuePair<string, IUPnPDeviceFinderCallback>> finds = new Dictionary<int, KeyValuePair<string, IUPnPDeviceFinderCallback>>();
        static int lastFind;

        public int CreateAsyncFind(string bstrTypeURI, int dwFlags, object punkDeviceFinderCallback)
        {
            int id = Interlocked.Increment(ref lastFind);
            lock (finds)
            {
                finds[id] = new KeyValuePair<string, IUPnPDeviceFinderCallback>(bstrTypeURI, (IUPnPDeviceFinderCallback)punkDeviceFinderCallback);
            }
            return id;
        }

        public void StartAsyncFind(int lFindData)
        {
            KeyValuePair<string, IUPnPDeviceFinderCallback> find;
            lock (finds)
            {
                find = finds[lFindData];
            }
            new Thread(() => Find(lFindData, find.Key, find.Value)) { IsBackground = true }.Start();
        }

        public UPnPDevice FindByUDN(string bstrUDN)
        {
            return StandInDevice.Load().FirstOrDefault(d => d.UniqueDeviceName == bstrUDN);
        }

        void Find(int id, string type, IUPnPDeviceFinderCallback callback)
        {
            List<StandInDevice> found = StandInDevice.Load().Where(d => d.Type == type).ToList();
            Guid intf = LoopbackInterface();
            foreach (StandInDevice device in found)
            {
                var withInterface = callback as IUPnPDeviceFinderAddCallbackWithInterface;
                if (withInterface != null)
                    withInterface.DeviceAddedWithInterface(id, device, ref intf);
                else
                    callback.DeviceAdded(id, device);
            }

            List<StandInDevice> gone;
            lock (reported)
            {
                gone = reported.Where(d => d.Type == type && !found.Contains(d)).ToList();
                reported.RemoveAll(gone.Contains);
                reported.AddRange(found.Where(d => !reported.Contains(d)));
            }
            foreach (StandInDevice device in gone)
                callback.DeviceRemoved(id, device.UniqueDeviceName);

            callback.SearchComplete(id);
        }

        /// <summary>
        /// The stand-in devices are found on the loopback interface; where its id is no Guid (as
        /// under Mono) the empty Guid stands for it.
        /// </summary>
        static Guid LoopbackInterface()
        {
            Guid id = Guid.Empty;
            NetworkInterface loopback = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback);
            if (loopback != null)
                Guid.TryParse(loopback.Id, out id);
            return id;
        }
    }
}

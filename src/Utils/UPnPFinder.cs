using System;
using UPNPLib;

namespace MediaController.Utils
{
    public delegate void DeviceAddedDelegate(int lFindData, UPnPDevice pDevice, ref Guid pIntf);
    public delegate void DeviceRemovedDelegate(int lFindData, string bstrUDN);
    public delegate void SearchCompleteDelegate(int lFindData);

    /// <summary>
    /// Finds UPnP devices through the device finder and relays its callbacks to the given handlers.
    /// </summary>
    public class UPnPFinder
    {
        UPnPDeviceFinderClass finder = new UPnPDeviceFinderClass();

        /// <summary>
        /// Starts an asynchronous find of the devices of the given type.
        /// </summary>
        public void Find(string deviceType, DeviceAddedDelegate added, DeviceRemovedDelegate removed, SearchCompleteDelegate complete)
        {
            int findData = finder.CreateAsyncFind(deviceType, 0, new FinderCallback(added, removed, complete));
            finder.StartAsyncFind(findData);
        }

        /// <summary>
        /// The device with the given UDN, or null when it is not found.
        /// </summary>
        public UPnPDevice FindByUDN(string udn)
        {
            return finder.FindByUDN(udn);
        }

        class FinderCallback : IUPnPDeviceFinderCallback, IUPnPDeviceFinderAddCallbackWithInterface
        {
            DeviceAddedDelegate added;
            DeviceRemovedDelegate removed;
            SearchCompleteDelegate complete;

            public FinderCallback(DeviceAddedDelegate added, DeviceRemovedDelegate removed, SearchCompleteDelegate complete)
            {
                this.added = added;
                this.removed = removed;
                this.complete = complete;
            }

            public void DeviceAddedWithInterface(int lFindData, UPnPDevice pDevice, ref Guid pguidInterface)
            {
                added(lFindData, pDevice, ref pguidInterface);
            }

            public void DeviceAdded(int lFindData, UPnPDevice pDevice)
            {
                Guid none = Guid.Empty;
                added(lFindData, pDevice, ref none);
            }

            public void DeviceRemoved(int lFindData, string bstrUDN)
            {
                removed(lFindData, bstrUDN);
            }

            public void SearchComplete(int lFindData)
            {
                complete(lFindData);
            }
        }
    }
}

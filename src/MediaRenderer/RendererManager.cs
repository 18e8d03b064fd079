/*
 * Tracks UPnP media renderers in a map keyed by unique device name. FindRenderers starts a search
 * whose callbacks add and drop map entries and tell each registered observer. FindByUDN performs a
 * direct lookup that also stores its result in the map. Every map read and write locks on the map
 * itself. A ResolutionSelector is created in the constructor and exposed for choosing playback
 * formats.
 */
using System;
using System.Collections.Generic;
using UPNPLib;
using MediaController.Common;
using MediaController.Utils;
using MediaController.Formats;

namespace MediaController.MediaRenderer
{
    public class RendererManager : IRendererManager
    {
        public RendererManager()
        {
            resSelector = new ResolutionSelector();
        }

        public void FindRenderers()
        {
            // Only devices advertising version 1 of the MediaRenderer device type are requested.
            string device = "urn:schemas-upnp-org:device:MediaRenderer:1";
            rendererFinder.Find(device, RendererAdded, RendererRemoved, RendererSearchComplete);
        }

        /// <summary>
        /// Synchronous lookup; the renderer it builds has no RendererManager, Control or model
        /// fields set, and it is stored under the map lock.
        /// </summary>
        public Renderer FindByUDN(string udn)
        {
            UPnPFinder finder = new UPnPFinder();
            UPnPDevice device = finder.FindByUDN(udn);

            if (device != null)
            {
                // Unlike RendererAdded, the friendly name passes through
                // Helper.FormatFriendlyName, and the device's services are not checked.
                Renderer renderer = new Renderer
                {
                    InternalDevice = (UPNPAVTOOLKITlib.IUPnPDevice)device,
                    UniqueDeviceName = device.UniqueDeviceName,
                    Name = Helper.FormatFriendlyName(device.FriendlyName),
                    Description = device.Description,
                    IPAddress = Helper.GetDeviceIPAddress((UPNPAVTOOLKITlib.IUPnPDevice)device)
                };


                lock (RendererMap)
                {
                    // The indexer overwrites any existing entry for the same UDN, so a fuller
                    // renderer stored by RendererAdded is replaced by this one.
                    RendererMap[device.UniqueDeviceName] = renderer;
                }
                return renderer;
            }            
            // Null when the finder returns no device for the UDN.
            return null;
        }

        public bool Present(string uniquename)
        {
            bool result = false;
            lock (RendererMap)
            {
                result = RendererMap.ContainsKey(uniquename);
            }
            return result;
        }
        

        public Renderer GetActiveByUDN(string udn)
        {
            lock (RendererMap)
            {
                // The dictionary indexer throws KeyNotFoundException for an unknown UDN, so
                // callers should check Present first.
                return RendererMap[udn];
            }
        }

        public bool CheckAccess(string uniquename)
        {
            lock (RendererMap)
            {
                // Present takes the same lock again; C# locks are reentrant on one thread, so this
                // nested acquire does not block.
                if (Present(uniquename))
                {
                    // The accessibility check runs while the map lock is still held.
                    return Helper.IsDeviceAccessible(RendererMap[uniquename].InternalDevice);
                }
            }

            return false;
        }

        public void ReportRemoval(Renderer renderer)
        {
            // Reuses the search-removal path with a find handle of 0, so the entry is dropped and
            // observers are told exactly as for a network removal.
            RendererRemoved(0, renderer.UniqueDeviceName);
        }



        private void RendererAdded(int lFindData, UPnPDevice pDevice, ref Guid pIntf)
        {
            IUPnPDevice Device = pDevice;

            try
            {
                if (Device != null)
                {
                    bool pushResult = false;

                    // mediaRenderer must have at least SRC, CMMgr, AVTransport services
                    if (Device.Services.Count > 0)
                    {
                        // All three services must be found; extra services are ignored, and a
                        // device with no services is never added.
                        bool AVT = false, RC = false, CM = false;

                        foreach (UPnPService service in Device.Services)
                        {
                            if (service.ServiceTypeIdentifier.Equals("urn:schemas-upnp-org:service:AVTransport:1"))
                            {
                                AVT = true;
                            }

                            if (service.ServiceTypeIdentifier.Equals("urn:schemas-upnp-org:service:RenderingControl:1"))
                            {
                                RC = true;
                            }

                            if (service.ServiceTypeIdentifier.Equals("urn:schemas-upnp-org:service:ConnectionManager:1"))
                            {
                                CM = true;
                            }
                        }
                        // Example: a device with AVTransport and ConnectionManager but no
                        // RenderingControl gives false and is silently skipped.
                        pushResult = (AVT && RC && CM);
                    }

                    if (pushResult)
                    {
                        Renderer renderer = null;

                        lock (RendererMap)
                        {
                            // A repeated announcement for a known UDN returns here inside the
                            // lock, so observers are not told twice.
                            if (RendererMap.ContainsKey(Device.UniqueDeviceName))
                                return;

                            renderer = new Renderer
                            {
                                RendererManager = this,// Keep the parent reference for regain-able-ness
                                InternalDevice = (UPNPAVTOOLKITlib.IUPnPDevice)pDevice,
                                UniqueDeviceName = Device.UniqueDeviceName,
                                Name = Device.FriendlyName, 
                                Description = Device.Description,
                                Manufacturer = Device.ManufacturerName,
                                ModelName = Device.ModelName,
                                ModelNumber = Device.ModelNumber,
                                NetworkInterfaceAddress = Helper.GetIPAddressForInterface(pIntf),
                                IPAddress = Helper.GetDeviceIPAddress((UPNPAVTOOLKITlib.IUPnPDevice)pDevice)
                            };
                            // Control is built after the initializer so it receives the fully
                            // populated renderer.
                            renderer.Control = new RendererControl(renderer);
                            
                            RendererMap.Add(Device.UniqueDeviceName, renderer);
                        }
                        // Observers run after the lock is released, and only when a new entry was
                        // added.
                        Observers.ForEach(o => o.RendererAdded(renderer));
                        Logger.Log(LogLevel.INFO, "RendererAdded {0}, {1}", Device.UniqueDeviceName, Device.FriendlyName);
                    }
                }
            }
            catch (SystemException se)
            {
                // Runtime and COM exceptions from reading the device are logged and swallowed, so
                // they do not escape into the finder callback.
                Logger.Log(LogLevel.CRITICAL, se);
            }
        }

        private void RendererRemoved(int lFindData, string bstrUDN)
        {
            Logger.Log(LogLevel.CRITICAL, "RendererRemoved {0}", bstrUDN);

            lock (RendererMap)
            {
                // Removing an absent key returns false without throwing, and observers are still
                // notified below.
                RendererMap.Remove(bstrUDN);
            }

            // Observers get a new Renderer carrying only the UDN, not the stored instance, so they
            // must match on UniqueDeviceName.
            Renderer theRenderer = new Renderer() { UniqueDeviceName = bstrUDN };
            Observers.ForEach(o => o.RendererRemoved(theRenderer ));
        }

        private void RendererSearchComplete(int lFindData)
        {
            Logger.Log(LogLevel.DEBUG, "SearchComplete {0}", lFindData);

            Observers.ForEach(o => o.RendererSearchComplete());
        }
        
        private IResolutionSelector resSelector;

        public IResolutionSelector ResolutionSelector
        {
            get { return resSelector; }
        }

        #region Private Data Members
        ILog Logger = FileLogger.Instance;
        /// <summary>
        /// Keyed by unique device name; every access locks on this dictionary.
        /// </summary>
        Dictionary<string, Renderer> RendererMap = new Dictionary<string, Renderer>();
        
        UPnPFinder rendererFinder = new UPnPFinder();
        /// <summary>
        /// Exposed through Observers, and callers add and remove callbacks on it directly.
        /// </summary>
        List<IRendererManagerCallback> _CallbackObservers = new List<IRendererManagerCallback>();
        

        public List<IRendererManagerCallback> Observers
        {
            get { return _CallbackObservers; }            
        }
        #endregion
    }
}

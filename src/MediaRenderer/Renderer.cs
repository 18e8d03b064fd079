using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;

using UPNPAVTOOLKITlib;
using MediaController.Common;
using MediaController.Utils;
using MediaController.Formats;

namespace MediaController.MediaRenderer
{
    /// <summary>
    /// Represents media renderer device.
    /// </summary>
    public class Renderer : IDisposable
    {
        ILog logger = FileLogger.Instance;
        bool disposed = false;
        StateChangedDelegate callback;

        /// <summary>
        /// event of rendering state change
        /// </summary>
        public event StateChangedDelegate StateChanged
        {
            // Lock-free subscribe: retries until the field was unchanged between the read and the
            // swap, so concurrent subscribers are not lost.
            add
            {
                StateChangedDelegate newDelegate;
                StateChangedDelegate oldDelegate;
                do
                {
                    oldDelegate = callback;
                    newDelegate = (StateChangedDelegate)Delegate.Combine(oldDelegate, value);
                }
                while (Interlocked.CompareExchange(ref callback, newDelegate, oldDelegate) != oldDelegate);
            }
            // Same compare-and-swap loop as add, so a concurrent add or remove is not overwritten.
            remove
            {
                StateChangedDelegate newDelegate;
                StateChangedDelegate oldDelegate;
                do
                {
                    oldDelegate = callback;
                    newDelegate = (StateChangedDelegate)Delegate.Remove(oldDelegate, value);
                }
                while (Interlocked.CompareExchange(ref callback, newDelegate, oldDelegate) != oldDelegate);
            }
        }


        IRendererManager rendererManager = null;
        /// <summary>
        /// Gets parent renderer manager class
        /// </summary>
        public IRendererManager RendererManager
        {
            get { return rendererManager; }
            set { rendererManager = value; }
        }

        /// <summary>
        /// Gets/Set unique name
        /// </summary>
        public string UniqueDeviceName { get; set; }

        /// <summary>
        /// Gets/Set short name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets/Set description
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets/Set model name
        /// </summary>
        public string ModelName { get; set; }

        /// <summary>
        /// Gets/Set model number
        /// </summary>
        public string ModelNumber { get; set; }

        /// <summary>
        /// Gets/Set network interface IP address which the device is found
        /// </summary>
        public IPAddress NetworkInterfaceAddress { get; set; }


        /// <summary>
        /// Gets/Set IP address of the device
        /// </summary>
        public IPAddress IPAddress { get; set; }

        /// <summary>
        /// Gets/Set manufacturer name 
        /// </summary>
        public string Manufacturer { get; set; }

        /// <summary>
        /// Gets/Set control object for this device
        /// </summary>
        internal RendererControl Control { get; set; }


        /// <summary>
        /// Gets/Set source device instance
        /// </summary>
        internal IUPnPDevice InternalDevice { get; set; }

        internal void Update(string message, string value)
        {
            // Raises StateChanged; with no subscribers it does nothing.
            if (callback != null)
                callback(message, value);
        }

        /// <summary>
        /// Always throws. The command methods use it as a guard when Control was never assigned.
        /// </summary>
        private void createControlError()
        {
            throw new MemberAccessException("Create Renderer control object");
        }

        // Renderer specific resolution selector. If null, rendererManager's is used.
        internal IResolutionSelector resolutionSelector = null;
        internal IResolutionSelector ResolutionSelector
        {
            // Without its own selector, the renderer uses the manager's, so RendererManager must
            // be set.
            get { return resolutionSelector != null ? resolutionSelector : rendererManager.ResolutionSelector; }
            set { resolutionSelector = value; }
        }

        /// <summary>
        /// start playing specified music item.
        /// if this renderer is playing different item, it will be interrupted by the specified one.
        /// </summary>
        /// <param name="item">item to be played</param>
        /// <returns>true if operation were ended successfully. false otherwise.</returns>
        public bool Play(PlayListItem item)
        {
            if (Control == null)
                createControlError();
            // Short-circuit order: device presence is checked first, then the item's server, and
            // only then is the command sent.
            return IsValid() && item.LibraryContainer.Server.IsValid() && Control.Play(item);
        }

        /// <summary>
        /// pauses playing specified music item.
        /// </summary>
        /// <param name="item">item to be stopped</param>
        /// <returns>true if operation were ended successfully. false otherwise.</returns>
        public bool Pause(PlayListItem item)
        {
            if (Control == null)
                createControlError();
            if (IsValid() && item.LibraryContainer.Server.IsValid())
            {
                // The position is read before pausing and kept on the item, so that Resume seeks
                // back to it.
                item.CurrentPosition = Control.GetCurrentTrackPosition(item);
                return Control.Pause(item);
            }
            return false;
        }

        /// <summary>
        /// stops playing specified music item.
        /// </summary>
        /// <param name="item">item to be stopped</param>
        /// <returns>true if operation were ended successfully. false otherwise.</returns>
        public bool Stop(PlayListItem item)
        {
            if (Control == null)
                createControlError();
            return IsValid() && item.LibraryContainer.Server.IsValid() && Control.Stop(item);
        }

        /// <summary>
        /// sets current playing volume level
        /// </summary>
        /// <param name="volume">new volume level (in range of 0~1.0)</param>
        /// <returns>true if operation were ended successfully. false otherwise.</returns>
        public bool SetVolume(double volume)
        {
            if (Control == null)
                createControlError();
            // Volume is taken in the range 0 to 1.0, as documented above.
            return IsValid() && Control.SetVolume(volume);
        }

        /// <summary>
        /// gets current playing volume level
        /// </summary>
        /// <returns>current volume level. -1 if IO error occured.</returns>
        public double GetVolume()
        {
            // -1 tells callers the device is no longer present.
            return IsValid() ? Control.GetVolume() : -1;
        }

        /// <summary>
        /// sets current playing volume muting
        /// </summary>
        /// <param name="fMute">true if muting. otherwise false.</param>
        /// <returns>true if operation were ended successfully. false otherwise.</returns>
        public bool SetMute(bool fMute)
        {
            if (Control == null)
                createControlError();
            return IsValid() && Control.SetMute(fMute);
        }

        /// <summary>
        /// gets current playing volume muting setting
        /// </summary>
        /// <returns>true if muting. otherwise false. null if IO error occured.</returns>
        public bool? GetMute()
        {
            if (Control == null)
                createControlError();
            // An absent device reports false.
            return IsValid() ? Control.GetMute() : false;
        }

        /// <summary>
        /// seeks current playing music
        /// </summary>
        /// <param name="item">item to be seeked</param>
        /// <param name="position">new position</param>
        /// <returns>true if operation were ended successfully. false otherwise.</returns>
        public bool Seek(PlayListItem item, TimeSpan position)
        {
            if (Control == null)
                createControlError();
            return IsValid() && Control.Seek(item, position);
        }

        /// <summary>
        /// Gets current playing state of this device
        /// </summary>
        /// <returns>rendering state</returns>
        public PlayState GetCurrentState()
        {
            if (Control == null)
                createControlError();
            return Control.GetCurrentState();
        }

        /// <summary>
        /// Gets current playing position
        /// </summary>
        /// <param name="item">item to be checked</param>
        /// <returns>current position. TimeSpan.MinValue if IO error occured or not playing.</returns>
        public PlayListItemPosition GetCurrentTrackPosition(PlayListItem item)
        {
            if (Control == null)
                createControlError();
            // A pair of TimeSpan.MinValue values marks an absent device.
            return IsValid() ? Control.GetCurrentTrackPosition(item) : new PlayListItemPosition(TimeSpan.MinValue, TimeSpan.MinValue);
        }

        /// <summary>
        /// Check to see this instance has been removed or not.
        /// if it has gone, this raises RendererRemoval event on rendererManager and returns false.
        /// </summary>
        /// <returns>true if device is still present. otherwise false</returns>
        internal bool IsValid()
        {
            // Looks up UniqueDeviceName in the manager, so RendererManager must be set before any
            // command.
            return rendererManager.Present(UniqueDeviceName);
        }

        /// <summary>
        /// Check to see this device is still present in the rendererManager and device has not been changed.
        /// </summary>
        /// <returns>true if device is still present and neither changed. otherwise false</returns>
        [Obsolete("No more in use.")]
        internal bool Validate()
        {
            // Present but failing CheckAccess means the device changed, so removal is reported. An
            // absent device returns false without a report.
            if (this.RendererManager.Present(UniqueDeviceName))
            {
                if (this.RendererManager.CheckAccess(UniqueDeviceName))
                {
                    return true;
                }

                ReportRemoval();

                return false;
            }
            return false;
        }

        /// <summary>
        /// Reports that this device has gone.
        /// Generally automatically invoked by IsValid() method.
        /// </summary>
        public void ReportRemoval()
        {
            RendererManager.ReportRemoval(this);
        }

        /// <summary>
        /// gets playing protocol info string
        /// </summary>
        public string ProtocolSinkInfo
        {
            get { return Control.GetProtocolSinkInfo(); }
        }

        #region IDispose
        /// <summary>
        /// disposes this object
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// disposes internal resources
        /// </summary>
        private void Dispose(bool disposing)
        {
            // Both Dispose and the finalizer release the COM device. The flag makes every later
            // call a no-op.
            if (!disposed)
            {
                if (InternalDevice != null)
                {
                    // InternalDevice is treated as owned here. After release, any other reference
                    // to the same runtime wrapper can no longer be used.
                    Marshal.ReleaseComObject(InternalDevice);
                    InternalDevice = null;
                }
                disposed = true;
            }
        }

        /// <summary>
        /// finalizes process
        /// </summary>
        ~Renderer()
        {
            Dispose(false);
        }
        #endregion
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using MediaController.Common;
using MediaController.MediaRenderer;
using System.Windows;

namespace MediaController.Formats.DeviceSpecific
{
    /// <summary>
    /// Base class for device specific logics
    /// </summary>
    public abstract class DeviceShim
    {
        /// <summary>
        /// list of all device specific logics
        /// </summary>
        protected static List<Type> availableShims;

        /// <summary>
        /// Returns preferred resolution for specified available resolution
        /// </summary>
        /// <param name="selected">available resolution to be selected from</param>
        /// <returns>selected item. null if unable to determine</returns>
        protected abstract Resolution GetPreferredResolution(List<Resolution> selected);

        /// <summary>
        /// Checks if given device is eligible for this logic
        /// </summary>
        /// <param name="renderer">device to be checked</param>
        /// <returns>true if this device is eligible, otherwise false</returns>
        protected abstract bool VerifyDevice(Renderer renderer);

        /// <summary>
        /// Runs once per AppDomain. The list keeps GetTypes order, and in GetPreferredResolution
        /// the first shim whose VerifyDevice accepts the device decides.
        /// </summary>
        static DeviceShim()
        {
            // gets all classes marked with DeviceShimAttribute in this assembly
            availableShims = new List<Type>();
            foreach (Type t in typeof(DeviceShim).Assembly.GetTypes())
            {
                // With inherit set to true, a type also counts when the attribute is inherited
                // from a base class.
                if (t.GetCustomAttributes(typeof(DeviceShimAttribute), true).Length > 0)
                {
                    Register(t);
                }
            }
        }

        /// <summary>
        /// Returns preferred resolution for specified device and available resolution
        /// </summary>
        /// <param name="device">target render device</param>
        /// <param name="selected">available resolution to be selected from</param>
        /// <returns>selected item. null if unable to determine</returns>
        public static Resolution GetPreferredResolution(Renderer device, List<Resolution> selected)
        {
            foreach (Type t in availableShims)
            {
                // A fresh instance is made for every shim on every call, so each registered type
                // needs a public parameterless constructor.
                DeviceShim instance = (DeviceShim)Activator.CreateInstance(t);
                if (instance.VerifyDevice(device))
                {
                    // A matching shim's answer is final, even if it is null; the fallback below is
                    // not tried.
                    return instance.GetPreferredResolution(selected);
                }
            }
            // No shim matched, so fall back to the first offered resolution, or to null for an
            // empty list.
            return selected.Count == 0 ? null : selected[0];
        }

        /// <summary>
        /// Add specified class to available logic list
        /// </summary>
        /// <param name="t">logic</param>
        /// <returns>logics count</returns>
        private static int Register(Type t)
        {
            availableShims.Add(t);
            return availableShims.Count;
        }
    }
}

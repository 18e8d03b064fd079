using System;

namespace MediaController.Formats.DeviceSpecific
{
    /// <summary>
    /// Marks a DeviceShim subclass that DeviceShim registers.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DeviceShimAttribute : Attribute
    {
    }
}

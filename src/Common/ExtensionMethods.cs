/*
 * Reads a UPnP object's property as text and parses it into a TimeSpan, giving TimeSpan.Zero when
 * parsing fails.
 */
using System;
using UPNPAVTOOLKITlib;

namespace MediaController.Common
{
    internal static class ExtensionMethods
    {
        public static TimeSpan GetPropertyTimeSpan(this IUPnPObject obj, string name, int index)
        {
            TimeSpan value = TimeSpan.Zero;
            TimeSpan.TryParse(obj.GetPropertyString(name, index), out value);
            return value;
        }
    }
}

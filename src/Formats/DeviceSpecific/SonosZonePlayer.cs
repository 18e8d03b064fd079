/*
 * Device shim for renderers whose model name contains a fixed model string. It picks a preferred
 * resolution from the list that was already matched, trying LPCM first and then MP3, and returns
 * null if neither is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MediaController.Common;
using MediaController.MediaRenderer;

namespace MediaController.Formats.DeviceSpecific
{
    [DeviceShim]
    class SonosZonePlayer : DeviceShim
    {
        protected override Resolution GetPreferredResolution(List<Resolution> selected)
        {
            // MP3 & LPCM are preferred over others
            foreach (Resolution r in selected)
            {
                // The whole list is scanned for LPCM before MP3 is checked, so list order only
                // decides between entries of the same format.
                if (r.Protocol.Contains("DLNA.ORG_PN=LPCM"))
                    return r;
            }

            foreach (Resolution r in selected)
            {
                if (r.Protocol.Contains("DLNA.ORG_PN=MP3"))
                    return r;
            }

            return null;
        }

        protected override bool VerifyDevice(Renderer renderer)
        {
            return renderer.ModelName.Contains("Sonos ZonePlayer");
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using MediaController.Common;
using MediaController.MediaRenderer;

namespace MediaController.Formats.DeviceSpecific
{
    //Samsung DTV DMR 1.0  UN32C6500; 1
    [DeviceShim]
    class SamsungTvDmr : DeviceShim
    {
        //Protocol: http-get:*:video/mpeg:DLNA.ORG_PN=MPEG_PS_NTSC;DLNA.ORG_OP=01, Bitrate:0, Duration:08:47:14, Url: http://192.168.1.122:8200/MediaItems/18.mpg, Size:{Width=0, Height=0}
        //Protocol: http-get:*:audio/L16:LPCM, Bitrate:0, Duration:08:47:14, Url: http://192.168.1.122:8200/MediaItems/18.wav, Size:{Width=0, Height=0}
        protected override Resolution GetPreferredResolution(List<Resolution> selected)
        {
            // MPEG is the preferred format. Others result in video going haywire on the TV.
            foreach (Resolution r in selected)
            {
                // Checks run in priority order MPEG_PS_NTSC, then LPCM, then MP3; the first match
                // in each pass is returned.
                if (r.Protocol.Contains("DLNA.ORG_PN=MPEG_PS_NTSC"))
                    return r;
            }

            foreach (Resolution r in selected)
            {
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

        /// <summary>
        /// Requires both the model name text and model number exactly "1.0"; other numbers fall
        /// back to default selection.
        /// </summary>
        protected override bool VerifyDevice(Renderer renderer)
        {
            return renderer.ModelName.Contains("Samsung DTV DMR") && renderer.ModelNumber=="1.0";
        }
    }
}

using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace MediaController.Formats
{
    internal class ProtocolInfo
    {
        /// <summary>
        /// ProtocolInfo::'Protocol Type'::'Network'::'Content Format'::'Additional Info'
        /// For example the list below shows two entries in the ProtocolInfo string list.
        /// 
        /// ProtocolInfo=
        /// "http-get:*:application/x-flac:*, 
        /// InterleavedRTP:*:*:`x-rtp:dlna-org;interleaved-rtp:audio/L16;h_rate=44100;ch_nomber=2:DLNA.ORG_PN=LPCM:*"
        /// </summary>
        private static Regex formatExpression = new Regex(@"(DLNA.ORG_PN=[A-Z0-9_]+)", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

        /// <summary>
        /// The Format this Protocol Info describes. Might be * since the list itself can have wild chars.
        /// Eg: &quot;DLNA.ORG_PN=MPEG_TS_EU_ISO;DLNA.ORG_OP=00;DLNA.ORG_CI=0&quot;
        /// </summary>
        public string Format { get; set; }

        /// <summary>
        /// Set to the entire string that describes this Protocol Information.
        /// </summary>
        public string OriginalString { get; set; }

        /// <summary>
        /// Constructor which parses a protocol info and builds this object.
        /// </summary>
        /// <param name="infoString">String from ProtocolInfo::SinkInfo </param>
        public ProtocolInfo(string infoString)
        {
            OriginalString = infoString;
            // "*" is kept when no token is found, so Format is never null after construction.
            Format = "*";
            
            Match m = formatExpression.Match(OriginalString);
            if (m.Success)
            {
                 // Format takes only the first matching token in the string.
                 Format = m.Result("$1");
            }
        }
    }
}

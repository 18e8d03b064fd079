using System;
using System.Linq;
using System.Text;
using System.Drawing;

namespace MediaController.Common
{
    /// <summary>
    /// Metadata about a particular resource.
    /// </summary>
    public class Resolution
    {
        /// <summary>
        /// Size may be zero by zero when the resource gives no dimensions.
        /// </summary>
        public Size Size { get; set; }

        /// <summary>
        /// Location of the resource.
        /// </summary>
        public Uri Url { get; set; }

        /// <summary>
        /// Metadata about the protocol in use. This is always non-null.
        /// </summary>
        public string Protocol { get; set; }

        /// <summary>
        /// Duration for the resource in individual resolution.
        /// </summary>
        public TimeSpan Duration { get; set; }

        /// <summary>
        ///  Bitrate of the resource in individual resolution.
        /// </summary>
        public int Bitrate { get; set; }

        /// <summary>
        /// To identify partial mathces with the sink.
        /// Useful for smart failure handling.
        /// </summary>
        public ProtocolInfoSubstring MatchPart { get; set; }

        /// <summary>
        /// A complete string describing the resolution.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            
            builder.Append("Protocol: " + Protocol);
            builder.Append(", Bitrate  : " + Bitrate);
            builder.Append(", Duration : " + Duration);
            builder.Append(", Url: " + Url);
            builder.Append(", Size: " + Size);

             return builder.ToString();
        }

        /// <summary>
        /// Records how much of a protocol string matched the sink.
        /// </summary>
        public enum ProtocolInfoSubstring
        {
            NONE,               // No Match
            ONE,                // Matches 1st semi-colon separated part
            TWO,                // Matches 2nd part
            THREE,              // Matches 3rd part
            FOUR,               // Matches all parts
        }        
    }
}

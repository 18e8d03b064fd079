using System;
using System.Collections.Generic;
using System.Linq;
using MediaController.Common;

namespace MediaController.Formats
{
    /// <summary>
    /// Matches an item's resolutions against a renderer's sink protocolInfo list.
    /// </summary>
    internal class ProtocolHelper
    {
        private List<ProtocolInfo> sinkInfos;

        public ProtocolHelper(string protocolSinkInfo, PlayListItem item)
        {
            sinkInfos = ProtocolInfoParser.GetProtocolInfos(protocolSinkInfo);
        }

        /// <summary>
        /// Sets each resolution's MatchPart to how many leading protocolInfo fields match the best
        /// sink entry, and returns, in the given order, those that match in all four.
        /// </summary>
        public List<Resolution> GetPossibleMatches(List<Resolution> resolutions)
        {
            foreach (Resolution resolution in resolutions)
            {
                ProtocolInfo info = new ProtocolInfo(resolution.Protocol);
                resolution.MatchPart = sinkInfos.Count == 0 ? Resolution.ProtocolInfoSubstring.NONE : sinkInfos.Max(sink => Match(info, sink));
            }
            return resolutions.Where(r => r.MatchPart == Resolution.ProtocolInfoSubstring.FOUR).ToList();
        }

        /// <summary>
        /// Protocol, network and content format (see ContentType) must be equal or '*'; the fourth
        /// field compares the DLNA profiles.
        /// </summary>
        private static Resolution.ProtocolInfoSubstring Match(ProtocolInfo resource, ProtocolInfo sink)
        {
            string[] have = resource.OriginalString.Split(new[] { ':' }, 4);
            string[] want = sink.OriginalString.Split(new[] { ':' }, 4);
            int part = 0;
            while (part < 3 && part < have.Length && part < want.Length && FieldMatches(part == 2 ? ContentType(have[2], want[2]) : have[part], want[part]))
            {
                part++;
            }
            if (part == 3 && have.Length == 4 && want.Length == 4 && FieldMatches(resource.Format, sink.Format))
            {
                part++;
            }
            return (Resolution.ProtocolInfoSubstring)part;
        }

        /// <summary>
        /// A sink content format without parameters accepts the same type with any parameters:
        /// "audio/L16" accepts "audio/L16;rate=44100;channels=2". One with parameters compares whole.
        /// </summary>
        private static string ContentType(string resource, string sink)
        {
            return sink.Contains(";") ? resource : resource.Split(';')[0];
        }

        private static bool FieldMatches(string a, string b)
        {
            a = a.Trim();
            b = b.Trim();
            return a == "*" || b == "*" || a.Equals(b, StringComparison.OrdinalIgnoreCase);
        }
    }
}

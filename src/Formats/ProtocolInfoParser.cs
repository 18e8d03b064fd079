using System;
using System.Collections.Generic;

using MediaController.Common;

namespace MediaController.Formats
{
    /// <summary>
    /// Protocol info parser.
    /// </summary>
    class ProtocolInfoParser
    {
        /// <summary>
        /// gets list of protocol infos
        /// </summary>
        /// <param name="data">source data</param>
        /// <returns>list of protocol infos</returns>
        public static List<ProtocolInfo> GetProtocolInfos(string data)
        {
            List<ProtocolInfo> infos = new List<ProtocolInfo>();
            // Every comma starts a new entry, with no trimming and no skipping of empty entries,
            // so even an empty input yields one entry.
            foreach (string s in data.Split(new char[]{','}))
            {
                infos.Add(new ProtocolInfo(s));
            }
            return infos;
        }
    }
}

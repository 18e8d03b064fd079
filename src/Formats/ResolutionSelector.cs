using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MediaController.Common;
using MediaController.MediaRenderer;
using MediaController.Utils;

namespace MediaController.Formats
{
    /// <summary>
    /// Resolution Selection class which tries to find the 
    /// best possible match for a PlayListItem
    /// </summary>
    public class ResolutionSelector : IResolutionSelector
    {
        ILog logger = FileLogger.Instance;

        /// <summary>
        /// For local use only by the transmitter (MediaServer).
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public Resolution GetNativeResolution(PlayListItem item)
        {
            // Null is returned when every resolution is marked transcoded, or when the list is
            // empty.
            Resolution bestRes = null;
            List<Resolution> resolutions = item.AllSupportedResolutions();
            
            foreach (Resolution resolution in resolutions)
            {
                // CI Stands for Conversion Indicator. 0-Native, 1-Transcoded.
                // Look for a Native Conversion.
                if (!resolution.Protocol.Contains("CI=1"))
                {
                    bestRes = resolution;
                    break;
                }
            }
            return bestRes;
        }

        /// <summary>
        /// Basically, Tries to find the best possible match for the given PlayListItem
        /// </summary>
        /// <param name="renderer">Server Renderer which will be used for PlayBack</param>
        /// <param name="item">Item to play</param>
        /// <returns></returns>
        public Resolution GetBestResolution(Renderer renderer, PlayListItem item)
        {
            List<Resolution> availableForSystem = item.AllSupportedResolutions();

            logger.Log(LogLevel.DEBUG, "ProtoSinkInfo {0}", renderer.ProtocolSinkInfo);

            for (int i = 0; i < availableForSystem.Count; i++)
            {
                logger.Log(LogLevel.DEBUG, "AvailableResolutions {0},{1} \n", i, availableForSystem[i]);
            }

            ProtocolHelper helper = new ProtocolHelper(renderer.ProtocolSinkInfo, item);

            // Match 1: Attempt with best resolutions.
            List<Resolution> selected = helper.GetPossibleMatches(availableForSystem);

            if (selected.Count == 0)
                throw new StandardErrorException(StandardError.FormatNotSupported);

            foreach (Resolution r in selected)
            {
                logger.Log(LogLevel.DEBUG, "SelectedResolutions {0}\n", r.ToString());
            }

            // Device-specific preference runs first; when it returns null the first matched entry
            // is used, so the match order decides.
            Resolution bestRes = DeviceSpecific.DeviceShim.GetPreferredResolution(renderer, selected);
            
            if(bestRes == null)
            {
                logger.Log(LogLevel.WARNING, "None got selected. Picking the first.");
                bestRes = selected[0];
             }

            return bestRes;
        }

        /// <summary>
        /// Unlike GetBestResolution no device-specific preference is applied; the first match is
        /// always taken.
        /// </summary>
        public Resolution GetBestResolutionForDMP(string protocolSinkInfo, PlayListItem item)
        {
            List<Resolution> availableForSystem = item.AllSupportedResolutions();

            // First of all, remove all rtsp ones for DMPs.
            for (int i = availableForSystem.Count - 1; i >= 0; i--)
            {
                if (availableForSystem[i].Protocol.StartsWith("rtsp"))
                {
                    availableForSystem.RemoveAt(i);
                }
            }

            ProtocolHelper helper = new ProtocolHelper(protocolSinkInfo, item);

            List<Resolution> selected = helper.GetPossibleMatches(availableForSystem);
            
            if (selected.Count == 0)
                throw new StandardErrorException(StandardError.FormatNotSupported);

            // Skips building log strings unless debug logging is on.
            if (logger.Level == LogLevel.DEBUG)
            {
                foreach (Resolution r in selected)
                {
                    logger.Log(LogLevel.DEBUG, "SelectedResolutions {0}\n", r.ToString());
                }
            }

            return selected[0];
        }
    }
}

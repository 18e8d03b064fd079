using MediaController.Common;

using MediaController.MediaRenderer;
using MediaController.MediaServer;

namespace MediaController.Formats
{
    /// <summary>
    /// Chooses which resolution of an item to stream. RendererControl.Play calls GetBestResolution
    /// and uses the chosen Protocol, Url and Duration.
    /// </summary>
    public interface IResolutionSelector
    {
        Resolution GetNativeResolution(PlayListItem item);
        Resolution GetBestResolution(Renderer renderer, PlayListItem item);
        /// <summary>
        /// Decides the actual streaming protocol for a given item as per renderer's capabilities
        /// For given renderer there is no way we can specify the streaming protocol, so best we can do
        /// is to make rest of the parameters(listed in protocolInfo) match
        /// </summary>
        /// <param name="protocolSinkInfo">Comma separated list of protocolInfos supported by renderer</param>
        /// <param name="item">render playlist item</param>
        /// <returns>Compatible resolution which can be streamed to given renderer</returns>
        Resolution GetBestResolutionForDMP(string protocolSinkInfo, PlayListItem item);
    }
}

using System.Collections.Generic;

using MediaController.MediaRenderer;
using MediaController.Formats;

namespace MediaController.MediaRenderer
{
    /// <summary>
    /// Discovers renderers and keeps the known ones. Observers are told of additions, removals and
    /// the end of a search.
    /// </summary>
    public interface IRendererManager
    {
        /// <summary>
        /// Allows IRendererManager to notify objects of renderer discovery and removal.
        /// </summary>
        List<IRendererManagerCallback> Observers { get; }

        IResolutionSelector ResolutionSelector { get; }

        /// <summary>
        /// Completion is reported to the observers through RendererSearchComplete.
        /// </summary>
        void FindRenderers();

        /// <summary>
        /// Finds and returns a renderer by the device's UUID
        /// </summary>
        /// <param name="udn">The UUID of the device i.e. "uuid:SA_RINCON65031_"</param>
        /// <returns>A Renderer object, or null if the renderer is not found</returns>
        Renderer FindByUDN(string udn);

        /// <summary>
        /// Determine if a renderer exists with the UDN provided.
        /// </summary>
        /// <param name="udn">Unique device name or uuid</param>
        /// <returns>Indicates if renderer with provided udn is present.</returns>
        bool Present(string udn);

        /// <summary>
        /// Returns a control connection of the renderer with the UDN provided
        /// that the device is accessible and has been found.  If the device is 
        /// not available null is returned and removal events are triggered.
        /// </summary>
        /// <param name="udn">Unique device name or uuid</param>
        /// <returns>RendererControl object</returns>
        Renderer GetActiveByUDN(string udn);

        /// <summary>
        /// Queries the server by the UDN provided to determine if the renderer
        /// is responsive.  Triggers removal events on error.
        /// </summary>
        /// <param name="udn">Unique device name or uuid</param>
        /// <returns>Indicates if the requested renderer is accessible</returns>
        bool CheckAccess(string udn);

        /// <summary>
        /// Reports a renderer that no longer answers, so it is dropped and removal events reach the
        /// observers.
        /// </summary>
        void ReportRemoval(Renderer renderer);


    }
}

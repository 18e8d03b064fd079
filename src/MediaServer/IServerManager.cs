using System.Collections.Generic;


namespace MediaController.MediaServer
{
    /// <summary>
    /// Discovers media servers and keeps the known ones. Observers are told of additions, removals
    /// and the end of a search.
    /// </summary>
    public interface IServerManager
    {
        /// <summary>
        /// Allows IServerManager to notify objects of server discovery and removal.
        /// </summary>
        List<IServerManagerCallback> Observers { get; }
        
        /// <summary>
        /// Completion is reported to the observers through ServerSearchComplete.
        /// </summary>
        void FindServers();

        /// <summary>
        /// Finds and returns a server by the device's UUID
        /// </summary>
        /// <param name="udn">The UUID of the device i.e. "uuid:SA_RINCON65031_"</param>
        /// <returns>A Server object, or null if the server is not found</returns>
        Server FindByUDN(string udn);

        /// <summary>
        /// Determine if a server exists with the UDN provided.
        /// </summary>
        /// <param name="udn">Unique device name or uuid</param>
        /// <returns>Indicates if server with provided udn is present.</returns>
        bool Present(string udn);

        /// <summary>
        /// Returns a control connection of the server with the UDN provided
        /// that the device is accessible and has been found.  If the device is 
        /// not available null is returned and removal events are triggered.
        /// </summary>
        /// <param name="udn">Unique device name or uuid</param>
        /// <returns>ServerControl object</returns>
        Server GetActiveByUDN(string udn);

        /// <summary>
        /// Queries the server by the UDN provided to determine if the server
        /// is responsive.  Triggers removal events on error.
        /// </summary>
        /// <param name="udn">Unique device name or uuid</param>
        /// <returns>Indicates if the requested server is accessible</returns>
        bool CheckAccess(string udn);

        /// <summary>
        /// Reports a server that no longer answers, so it is dropped and removal events reach the
        /// observers.
        /// </summary>
        void ReportRemoval(Server server);

    }
}

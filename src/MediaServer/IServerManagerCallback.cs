using System.Linq;

namespace MediaController.MediaServer
{
	/// <summary>
	/// Implemented by objects placed in IServerManager.Observers to hear about discovery.
	/// </summary>
	public interface IServerManagerCallback
    {
        // Invoked when a Server is added to the core list.
        void ServerAdded(Server server);

        // Invoked when a Server is removed from the core list.
        void ServerRemoved(Server server);

        // Called when the discovery has completed.
        void ServerSearchComplete();
    }
}

using System.Linq;

namespace MediaController.MediaRenderer
{
    /// <summary>
    /// Implemented by objects placed in IRendererManager.Observers to hear about discovery.
    /// </summary>
    public interface IRendererManagerCallback
    {
        // Invoked when a renderer is added to the core list.
        void RendererAdded(Renderer renderer);

        // Invoked when a renderer is removed from the core list.
        void RendererRemoved(Renderer renderer);

        // Called when the discovery has completed.
        void RendererSearchComplete();
    }
}

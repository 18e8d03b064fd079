/*
 * Playback states that GetCurrentState derives from renderer transport-state strings.
 */
namespace MediaController.Common
{
    public enum PlayState
    {
        Play,
        Pause,
        Stopped,
        Transitioning,
        NoMediaPresent,
        UnKnown
    }
}

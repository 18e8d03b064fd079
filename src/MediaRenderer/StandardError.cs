/*
 * Error kinds for renderer operations; an unreachable device is reported with Play.
 */
namespace MediaController.MediaRenderer
{
    public enum StandardError
    {
        Generic,
        Play,
        Pause,
        Stop,
        Seek,
        Volume,
        Mute,
        FormatNotSupported,
        SeekNotSupported
    }
}

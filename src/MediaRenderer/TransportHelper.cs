/*
 * Holds the renderer's AVTransportClass and forwards each call to the transport method of the same
 * name with its arguments unchanged. It adds no checks, locking or error handling, so any
 * exception the transport raises reaches the caller as it is. Advise and Unadvise take the
 * instance id as int, while the transport actions take it as uint.
 */
using UPNPAVTOOLKITlib;

namespace MediaController.MediaRenderer
{
    /// <summary>
    /// The renderer's AVTransport service, with the calls RendererControl makes on it.
    /// </summary>
    internal class TransportHelper
    {
        public TransportHelper(AVTransportClass transport)
        {
            Transport = transport;
        }

        public AVTransportClass Transport { get; private set; }

        public void Advise(int instanceId, IEventSink2 sink)
        {
            Transport.Advise(instanceId, sink);
        }

        public void Unadvise(int instanceId, IEventSink2 sink)
        {
            Transport.Unadvise(instanceId, sink);
        }

        public void SetAVTransportURI(uint instanceId, string uri, string metadata)
        {
            Transport.SetAVTransportURI(instanceId, uri, metadata);
        }

        public void Play(uint instanceId, string speed)
        {
            Transport.Play(instanceId, speed);
        }

        public void Pause(uint instanceId)
        {
            Transport.Pause(instanceId);
        }

        public void Stop(uint instanceId)
        {
            Transport.Stop(instanceId);
        }

        public void Seek(uint instanceId, string unit, string target)
        {
            Transport.Seek(instanceId, unit, target);
        }

        /// <summary>
        /// The ref strings receive the transport's current state, status and play speed.
        /// </summary>
        public void GetTransportInfo(uint instanceId, ref string state, ref string status, ref string speed)
        {
            Transport.GetTransportInfo(instanceId, ref state, ref status, ref speed);
        }

        public void GetCurrentTransportActions(uint instanceId, ref string actions)
        {
            Transport.GetCurrentTransportActions(instanceId, ref actions);
        }

        /// <summary>
        /// Each ref argument receives one field of the renderer's position info: track number,
        /// track duration, its metadata and URI, relative and absolute time, and relative and
        /// absolute counter.
        /// </summary>
        public void GetPositionInfo(uint instanceId, ref uint track, ref string duration, ref string metadata, ref string uri,
            ref string relativeTime, ref string absoluteTime, ref int relativeCount, ref int absoluteCount)
        {
            Transport.GetPositionInfo(instanceId, ref track, ref duration, ref metadata, ref uri, ref relativeTime, ref absoluteTime, ref relativeCount, ref absoluteCount);
        }

        /// <summary>
        /// Likewise fills the media info: track count, media duration, current and next URI with
        /// their metadata, play and record medium, and write status.
        /// </summary>
        public void GetMediaInfo(uint instanceId, ref uint tracks, ref string duration, ref string uri, ref string metadata, ref string nextUri,
            ref string nextMetadata, ref string playMedium, ref string recordMedium, ref string writeStatus)
        {
            Transport.GetMediaInfo(instanceId, ref tracks, ref duration, ref uri, ref metadata, ref nextUri, ref nextMetadata, ref playMedium, ref recordMedium, ref writeStatus);
        }
    }
}

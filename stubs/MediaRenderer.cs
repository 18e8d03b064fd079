// Stand-in for the renderer part of the Windows COM library UPNPAVTOOLKITlib: the connection
// manager, rendering control and transport of a stand-in renderer, with only the members that the
// project calls. Volume and mute belong to the renderer; each prepared connection is an instance
// with its own transport state and a position that stops the track at its duration. Changes reach
// the advised event sinks in order on a worker thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace UPNPAVTOOLKITlib
{
    public interface IEventSink2
    {
        void OnStateChangedLong(string pszStateVariableName, int nValue);
        void OnStateChangedLongWithChannel(string pszStateVariableName, string pszChannel, int nValue);
        void OnStateChangedString(string pszStateVariableName, string pszValue);
    }

    /// <summary>The state of one connection on a stand-in renderer.</summary>
    internal class RendererInstance
    {
        internal string State = "NO_MEDIA_PRESENT";
        internal string Uri = string.Empty;
        internal string Metadata = string.Empty;
        internal TimeSpan Duration;
        TimeSpan position;
        DateTime playingSince;
        Timer end;
        internal readonly List<IEventSink2> TransportSinks = new List<IEventSink2>();
        internal readonly List<IEventSink2> RenderingSinks = new List<IEventSink2>();

        internal TimeSpan Position
        {
            get
            {
                if (State != "PLAYING")
                    return position;
                TimeSpan now = position + (DateTime.UtcNow - playingSince);
                return Duration > TimeSpan.Zero && now > Duration ? Duration : now;
            }
            set
            {
                position = value;
                playingSince = DateTime.UtcNow;
                EndAtDuration();
            }
        }

        /// <summary>While playing, a track that reaches its duration stops, as on Stop.</summary>
        void EndAtDuration()
        {
            if (end != null)
                end.Dispose();
            end = null;
            if (State != "PLAYING" || Duration <= TimeSpan.Zero)
                return;
            Timer timer = null;
            timer = end = new Timer(_ =>
            {
                lock (this)
                {
                    if (end == timer)
                        SetState("STOPPED");
                }
            }, null, Duration - position, Timeout.InfiniteTimeSpan);
        }

        internal string Actions
        {
            get
            {
                switch (State)
                {
                    case "STOPPED": return "Play,Stop";
                    case "PLAYING": return "Stop,Pause,Seek";
                    case "PAUSED_PLAYBACK": return "Play,Stop,Seek";
                    default: return string.Empty;
                }
            }
        }

        /// <summary>Fails as the renderer does when the current state forbids the action.</summary>
        internal void Require(string action)
        {
            if (!Actions.Split(',').Contains(action))
                throw new COMException(string.Format("Transition not available: {0} in {1}", action, State));
        }

        internal void SetState(string state)
        {
            TimeSpan now = Position;
            State = state;
            Position = state == "STOPPED" ? TimeSpan.Zero : now;
            string actions = Actions;
            Notify(TransportSinks, s => s.OnStateChangedString("TransportState", state));
            Notify(TransportSinks, s => s.OnStateChangedString("CurrentTransportActions", actions));
        }

        /// <summary>Events are sent one after another, in the order of the changes.</summary>
        static Task events = Task.FromResult(0);
        static readonly object sending = new object();

        internal static void Notify(List<IEventSink2> sinks, Action<IEventSink2> send)
        {
            lock (sinks)
            {
                foreach (IEventSink2 sink in sinks)
                {
                    lock (sending)
                        events = events.ContinueWith(_ => send(sink));
                }
            }
        }

        internal static string Time(TimeSpan t)
        {
            return string.Format("{0}:{1:D2}:{2:D2}", (int)t.TotalHours, t.Minutes, t.Seconds);
        }
    }

    /// <summary>Base of the renderer's services: they act on the renderer that Init bound them to.</summary>
    public abstract class RendererService
    {
        internal UPNPLib.StandInDevice Renderer;

        internal RendererInstance Instance(long id)
        {
            if (Renderer == null)
                throw new COMException("The service is not bound to a renderer");
            return UPNPLib.StandInDevice.Of(Renderer).Instance(id);
        }

        public void Advise(int instanceId, IEventSink2 sink)
        {
            List<IEventSink2> sinks = Sinks(Instance(instanceId));
            lock (sinks)
                sinks.Add(sink);
        }

        public void Unadvise(int instanceId, IEventSink2 sink)
        {
            List<IEventSink2> sinks = Sinks(Instance(instanceId));
            lock (sinks)
                sinks.Remove(sink);
        }

        internal abstract List<IEventSink2> Sinks(RendererInstance instance);
    }

    public class AVConnectionManagerClass
    {
        UPNPLib.StandInDevice renderer;

        /// <summary>Binds the connection manager, the transport and the rendering control to the renderer.</summary>
        public void Init(IUPnPDevice pRenderer, IUPnPDevice pServer, AVTransportClass pTransport, RenderingControlClass pRenderingControl)
        {
            renderer = UPNPLib.StandInDevice.Of(pRenderer);
            pTransport.Renderer = renderer;
            pRenderingControl.Renderer = renderer;
        }

        public void GetProtocolInfo(ref string pbstrSource, ref string pbstrSink)
        {
            pbstrSource = string.Empty;
            pbstrSink = Renderer().Sink;
        }

        /// <summary>Hands out a new instance, whose id serves the connection, the transport and the rendering control.</summary>
        public void PrepareForConnection(string bstrRemoteProtocolInfo, string bstrPeerConnectionManager, int lPeerConnectionID, string bstrDirection,
            ref int plConnectionID, ref int plAVTransportID, ref int plRcsID)
        {
            plConnectionID = plAVTransportID = plRcsID = Renderer().AddInstance();
        }

        UPNPLib.StandInDevice Renderer()
        {
            if (renderer == null)
                throw new COMException("The connection manager is not initialised");
            return UPNPLib.StandInDevice.Of(renderer);
        }
    }

    public class RenderingControlClass : RendererService
    {
        public void SetVolume(uint ulInstanceID, string bstrChannel, ushort uiVolume)
        {
            RendererInstance instance = Instance(ulInstanceID);
            if (uiVolume > 100)
                throw new COMException("Volume out of range " + uiVolume);
            // Volume and mute are stored once for the whole renderer, and the channel only goes
            // into the event, so every instance and channel reads the same value; the UPnP
            // RenderingControl service instead keeps Volume and Mute per InstanceID and per
            // channel.
            Renderer.Volume = uiVolume;
            RendererInstance.Notify(instance.RenderingSinks, s => s.OnStateChangedLongWithChannel("Volume", bstrChannel, uiVolume));
        }

        public void GetVolume(uint ulInstanceID, string bstrChannel, ref ushort puiVolume)
        {
            Instance(ulInstanceID);
            puiVolume = Renderer.Volume;
        }

        public void SetMute(uint ulInstanceID, string bstrChannel, bool fMute)
        {
            RendererInstance instance = Instance(ulInstanceID);
            Renderer.Mute = fMute;
            RendererInstance.Notify(instance.RenderingSinks, s => s.OnStateChangedLongWithChannel("Mute", bstrChannel, fMute ? 1 : 0));
        }

        public void GetMute(uint ulInstanceID, string bstrChannel, ref bool pfMute)
        {
            Instance(ulInstanceID);
            pfMute = Renderer.Mute;
        }

        internal override List<IEventSink2> Sinks(RendererInstance instance)
        {
            return instance.RenderingSinks;
        }
    }

    public class AVTransportClass : RendererService
    {
        /// <summary>
        /// Loads the URI; its duration is read from the res of the metadata that carries the URI,
        /// or else from the first res.
        /// </summary>
        public void SetAVTransportURI(uint ulInstanceID, string bstrCurrentURI, string bstrCurrentURIMetaData)
        {
            RendererInstance instance = Instance(ulInstanceID);
            TimeSpan duration = TimeSpan.Zero;
            if (!string.IsNullOrEmpty(bstrCurrentURIMetaData))
            {
                List<XElement> res;
                try
                {
                    res = XDocument.Parse(bstrCurrentURIMetaData).Descendants(Didl.Ns + "res").ToList();
                }
                catch (XmlException e)
                {
                    throw new COMException("Invalid CurrentURIMetaData: " + e.Message);
                }
                XElement match = res.FirstOrDefault(r => r.Value.Trim() == bstrCurrentURI) ?? res.FirstOrDefault();
                if (match != null)
                    TimeSpan.TryParse((string)match.Attribute("duration"), out duration);
            }
            lock (instance)
            {
                instance.Uri = bstrCurrentURI;
                instance.Metadata = bstrCurrentURIMetaData;
                instance.Duration = duration;
                instance.SetState("STOPPED");
            }
        }

        /// <summary>
        /// The speed argument is ignored, and the track always plays at speed 1, which
        /// GetTransportInfo also reports; under UPnP AVTransport, the Speed argument of Play sets
        /// the play speed.
        /// </summary>
        public void Play(uint ulInstanceID, string bstrSpeed)
        {
            Transition(ulInstanceID, "Play", "PLAYING");
        }

        public void Pause(uint ulInstanceID)
        {
            Transition(ulInstanceID, "Pause", "PAUSED_PLAYBACK");
        }

        public void Stop(uint ulInstanceID)
        {
            Transition(ulInstanceID, "Stop", "STOPPED");
        }

        public void Seek(uint ulInstanceID, string bstrUnit, string bstrTarget)
        {
            RendererInstance instance = Instance(ulInstanceID);
            TimeSpan target;
            if (bstrUnit != "REL_TIME" || !TimeSpan.TryParse(bstrTarget, out target))
                throw new COMException(string.Format("Illegal seek target {0} {1}", bstrUnit, bstrTarget));
            lock (instance)
            {
                instance.Require("Seek");
                if (target > instance.Duration)
                    throw new COMException("Seek target beyond the end " + bstrTarget);
                instance.Position = target;
            }
        }

        public void GetTransportInfo(uint ulInstanceID, ref string pbstrCurrentTransportState, ref string pbstrCurrentTransportStatus, ref string pbstrCurrentSpeed)
        {
            RendererInstance instance = Instance(ulInstanceID);
            pbstrCurrentTransportState = instance.State;
            pbstrCurrentTransportStatus = "OK";
            pbstrCurrentSpeed = "1";
        }

        public void GetCurrentTransportActions(uint ulInstanceID, ref string pbstrActions)
        {
            pbstrActions = Instance(ulInstanceID).Actions;
        }

        public void GetPositionInfo(uint ulInstanceID, ref uint pulTrack, ref string pbstrTrackDuration, ref string pbstrTrackMetaData, ref string pbstrTrackURI,
            ref string pbstrRelTime, ref string pbstrAbsTime, ref int plRelCount, ref int plAbsCount)
        {
            RendererInstance instance = Instance(ulInstanceID);
            lock (instance)
            {
                pulTrack = instance.Uri.Length == 0 ? 0u : 1u;
                pbstrTrackDuration = RendererInstance.Time(instance.Duration);
                pbstrTrackMetaData = instance.Metadata;
                pbstrTrackURI = instance.Uri;
                pbstrRelTime = pbstrAbsTime = RendererInstance.Time(instance.Position);
                plRelCount = plAbsCount = int.MaxValue;
            }
        }

        public void GetMediaInfo(uint ulInstanceID, ref uint pulNrTracks, ref string pbstrMediaDuration, ref string pbstrCurrentURI, ref string pbstrCurrentURIMetaData,
            ref string pbstrNextURI, ref string pbstrNextURIMetaData, ref string pbstrPlayMedium, ref string pbstrRecordMedium, ref string pbstrWriteStatus)
        {
            RendererInstance instance = Instance(ulInstanceID);
            lock (instance)
            {
                pulNrTracks = instance.Uri.Length == 0 ? 0u : 1u;
                pbstrMediaDuration = RendererInstance.Time(instance.Duration);
                pbstrCurrentURI = instance.Uri;
                pbstrCurrentURIMetaData = instance.Metadata;
                pbstrNextURI = pbstrNextURIMetaData = string.Empty;
                pbstrPlayMedium = "NETWORK";
                pbstrRecordMedium = pbstrWriteStatus = "NOT_IMPLEMENTED";
            }
        }

        void Transition(uint id, string action, string state)
        {
            RendererInstance instance = Instance(id);
            lock (instance)
            {
                instance.Require(action);
                instance.SetState(state);
            }
        }

        internal override List<IEventSink2> Sinks(RendererInstance instance)
        {
            return instance.TransportSinks;
        }
    }
}

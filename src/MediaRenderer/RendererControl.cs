/*
 * Drives one UPnP AV media renderer through the toolkit's connection manager, rendering control
 * and transport objects, and relays its evented state back to the owning Renderer. Each public
 * playback call first probes the device with a short TCP connect, re-subscribes to events if
 * needed and lazily runs Init before acting, so Init must succeed before any transport call.
 * PrepareForConnection fills the connection and instance ids that later transport and volume calls
 * are addressed to; -1 there means no connection is prepared. Incoming state-variable events go
 * through StateChanged, which feeds the moderated sinks or calls Renderer.Update directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Windows.Threading;
using System.Net.Sockets;
using System.Threading;
using System.Runtime.InteropServices;

using UPNPAVTOOLKITlib;
using UPNPLib;

using MediaController.Common;
using MediaController.MediaRenderer;
using MediaController.MediaServer;
using MediaController.Utils;

namespace MediaController.MediaRenderer
{
    /// <summary>
    /// Implements IEventSink2 so the toolkit objects it Advises can call back with state-variable
    /// changes; the COM objects it holds are released by Dispose.
    /// </summary>
    internal class RendererControl : IDisposable, IEventSink2
    {
        /// <summary>
        /// Set once by Dispose; after that Init does nothing and GetStateFromRenderer stops
        /// querying the device.
        /// </summary>
        private bool                            disposed;
        /// <summary>
        /// True only after connectionManager.Init succeeded in Init; public operations check or
        /// establish it first, and Dispose clears it.
        /// </summary>
        private bool                            isInit;

        /// <summary>
        /// Replaced with a fresh instance by Init; VerifyDeviceAccessible may set it to null, which
        /// ReattachEvents treats as the signal to rebuild all three toolkit objects.
        /// </summary>
        private AVConnectionManagerClass        connectionManager = new AVConnectionManagerClass();        //Gets Renderer UPnP stack
        private RenderingControlClass           rendererClass = new RenderingControlClass(); //Handles volume
        /// <summary>
        /// These three ids are filled by PrepareForConnection and address the transport and
        /// rendering calls; -1 means no connection is prepared. Stop and VerifyDeviceAccessible
        /// reset connID so a new connection is prepared later.
        /// </summary>
        private int                             transportInstanceId = -1;
        private int                             rendererInstanceId = -1;
        private int                             connID = -1;
        /// <summary>
        /// The item most recently sent by Play; Play resumes instead of restarting only when asked
        /// for this same item.
        /// </summary>
        private PlayListItem                    currentItem;
        /// <summary>
        /// Last transport state read from the renderer, upper-cased, e.g. PLAYING or
        /// PAUSED_PLAYBACK; set to STOPPED when the query fails.
        /// </summary>
        private string                          currentState;
        /// <summary>
        /// Action list from GetCurrentTransportActions, tested with substring checks such as
        /// Contains("Play").
        /// </summary>
        private string                          currentActions;
        /// <summary>
        /// Duration of the resolution chosen in Play; GetCurrentTrackPosition falls back to it when
        /// the renderer reports a zero duration.
        /// </summary>
        private TimeSpan                        currentTrackDuration;
        /// <summary>
        /// True while this object is Advised on both the rendering control and the transport.
        /// </summary>
        private bool                            eventsAttached;
        /// <summary>
        /// Protocol of the last resolution played; ReattachEvents passes it to PrepareForConnection
        /// when the connection has to be rebuilt.
        /// </summary>
        private string                          lastProtocol;

        /// <summary>
        /// TransportState and CurrentTransportActions events pass through these sinks; their
        /// PropertyChanged handlers forward the value via Renderer.Update.
        /// </summary>
        private ModeratedPropertySink<string>   transportActions = new ModeratedPropertySink<string>(1000);
        private ModeratedPropertySink<string>   transportState = new ModeratedPropertySink<string>(1000);

        private TransportHelper                 transport;    // Expose the standard Transport of the Renderer.
        private ILog                            Logger;
        private Renderer                        renderer;

        #region Init
        public RendererControl(Renderer renderer)
        {
            Logger = FileLogger.Instance;
            this.renderer = renderer;

            // Until Init runs, isInit is false and these toolkit objects are not bound to any
            // device, so every playback call reaches Init first.
            this.transport = new TransportHelper(new AVTransportClass());

            // The sinks are seeded before their handlers are attached below, so the empty initial
            // values are not forwarded to the renderer.
            this.transportActions.SetValue(string.Empty);
            this.transportState.SetValue(string.Empty);

            this.transportActions.PropertyChanged += new PropertyChangedEventHandler(transportActions_PropertyChanged);
            this.transportState.PropertyChanged += new PropertyChangedEventHandler(transportState_PropertyChanged);
        }
        #endregion
        
        #region Properties
        /// <summary>
        ///Determine if the current track can be resumed.
        /// </summary>
        private bool CanPlay
        {
            get
            {
                if (!isInit)
                    return false;

                if (currentItem == null)
                    return false;

                GetStateFromRenderer();

                if (string.IsNullOrEmpty(currentState))
                    return true;
                else if (currentState.Equals("IDLE"))
                    return true;
                else if (currentState.Equals("NO_MEDIA_PRESENT"))
                    return true;
                else if (currentState.Equals("STOPPED"))
                    return true;

                return false;
            }
        }

        /// <summary>
        ///Determine if the current track can be stopped.
        /// </summary>
        private bool CanStop
        {
            get
            {
                if (!isInit)
                    return false;

                if (currentItem == null)
                    return false;

                // Refreshes currentState from the device; when the query fails this sets STOPPED,
                // so CanStop then returns false.
                GetStateFromRenderer();

                // Anything other than IDLE or STOPPED counts as stoppable, including
                // TRANSITIONING, PAUSED_PLAYBACK and NO_MEDIA_PRESENT.
                if (currentState.Equals("IDLE"))
                    return false;
                else if (currentState.Equals("STOPPED"))
                    return false;
                else
                    return true;
            }
        }

        /// <summary>
        /// Determine if the current track can be paused.
        /// </summary>
        private bool CanPause
        {
            get
            {
                if (!isInit)
                    return false;

                if (currentItem == null)
                    return false;

                // Only PLAYING allows a pause; a paused, stopped or transitioning renderer yields
                // false.
                GetStateFromRenderer();


                //Check for if it has Pause in Actions is not a good idea as renderer can be in Transitioning state
                if (currentState.Equals("PLAYING"))
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Determine if the current track can be resumed.
        /// If we are not the last requested playlist item refresh the current actions.
        /// </summary>
        private bool CanResume
        {
            get
            {
                if (!isInit)
                    return false;

                if (currentItem == null)
                    return false;

                GetStateFromRenderer();

                // Without a prepared transport instance there is nothing to resume. Contains is a
                // substring test, so an actions string such as Play,Stop,Seek passes.
                if (transportInstanceId != -1)
                {
                    // Only allow resume if the state is PAUSED and play is supported
                    transport.GetCurrentTransportActions((uint)transportInstanceId, ref currentActions);
                    if (currentState.Equals("PAUSED_PLAYBACK") && currentActions.Contains("Play"))
                        return true;
                }

                return false;
            }
        }
        #endregion

        #region Public Methods All calls are synchronous
        /// <summary>
        /// Gets the current playback state of the renderer
        /// </summary>
        /// <returns></returns>
        internal PlayState GetCurrentState()
        {
            // Throws StandardErrorException when the device cannot be reached, so callers receive
            // the exception rather than UnKnown.
            VerifyDeviceAccessible();
            GetStateFromRenderer();

            // Maps UPnP transport-state strings onto PlayState; IDLE, an empty string or any other
            // value falls through to UnKnown.
            switch (currentState)
            {
                case "PLAYING":
                    return PlayState.Play;
                case "PAUSED_PLAYBACK":
                    return PlayState.Pause;
                case "STOPPED":
                    return PlayState.Stopped;
                case "TRANSITIONING":
                    return PlayState.Transitioning;
                case "NO_MEDIA_PRESENT":
                    return PlayState.NoMediaPresent;  
            }

            return PlayState.UnKnown;
        }

        /// <summary>
        /// Gets the current track duration and play position for the track provided.
        /// Uses the item parameter to avoid having to figure this out from actions and states.
        /// This is just one of many way to get current duration and play position, however this one is the most reliable i.e.,Eden
        /// </summary>
        public PlayListItemPosition GetCurrentTrackPosition(PlayListItem item)
        {
            uint track = 0;
            Int32 relCount = 0;
            Int32 absCount = 0;
            string trackURI = string.Empty;
            string duration = string.Empty;
            string metaData = string.Empty;
            string relativeTime = string.Empty;
            string absTime = string.Empty;

            // Before Init there are no transport ids to query, so a zero duration and position are
            // returned.
            if (!isInit)
                return new PlayListItemPosition(TimeSpan.Zero, TimeSpan.Zero);
            try
            {
                VerifyDeviceAccessible();
                // Re-subscribes to events and re-prepares the connection if an earlier probe or
                // Stop tore them down.
                ReattachEvents(renderer, item.LibraryContainer.Server);
                PlayState playerstate = GetCurrentState();
                // Position is only read while playing or paused; any other state ends in the zero
                // position below.
                if (playerstate == PlayState.Play || playerstate == PlayState.Pause)
                {
                    transport.GetPositionInfo((uint)transportInstanceId,
                        ref track, ref duration, ref metaData, ref trackURI, ref relativeTime,
                        ref absTime, ref relCount, ref absCount);

                // Durations are parsed as h:mm:ss strings, e.g. 0:03:25 gives 205 seconds; an
                // unparsable value throws FormatException, which is caught below and yields zeros.
                TimeSpan trackDuration = TimeSpan.Parse(duration);
                // A reported zero duration falls back to the duration stored when Play chose the
                // resolution.
                if (trackDuration.TotalSeconds == 0)
                {
                    trackDuration = currentTrackDuration;
                }
                            return new PlayListItemPosition(trackDuration, TimeSpan.Parse(relativeTime));
                }
            }
            catch (SystemException e) 
            {
                // Parse and toolkit failures are logged rather than rethrown and fall through to
                // the zero position.
                Logger.Log(LogLevel.CRITICAL, e);
            }
            return new PlayListItemPosition(TimeSpan.Zero, TimeSpan.Zero);
        }

        /// <summary>
        /// Checks if the device is accessible by trying to connect to its http address.
        /// If it is not, events are dettached.
        /// </summary>
        /// <exception cref="StandardErrorException">If the device is not accessible.</exception>
        private void VerifyDeviceAccessible()
        {
            TcpClient socket = new TcpClient();
            try
            {
                // Reachability is judged by opening a TCP connection to the host and port of the
                // renderer's device description URL, not by a UPnP call.
                IUPnPDeviceDocumentAccess documentAccess = (IUPnPDeviceDocumentAccess)renderer.InternalDevice;
                Uri uri = new Uri(documentAccess.GetDocumentURL());


                // Connects asynchronously so the wait below can bound the attempt.
                IAsyncResult result = socket.BeginConnect(uri.Host, uri.Port,null, null);

                // Waits at most 1000 ms; a connect still pending after that counts as unreachable.
                bool isGoodToGo = result.AsyncWaitHandle.WaitOne(1000);

                if (!(isGoodToGo && result.IsCompleted))
                {
                    throw new StandardErrorException(StandardError.Play);
                }

                // A connect that completed with an error, such as a refused connection, throws here.
                socket.EndConnect(result);
            }
            catch (Exception)
            {
                // Any failure, including the timeout thrown above, lands here. With events
                // attached, this unsubscribes and drops the transport, connection manager and ids
                // while leaving isInit true, so ReattachEvents rebuilds them on the next call.
                if (eventsAttached)
                {
                    rendererClass.Unadvise(rendererInstanceId, this);
                    transport.Unadvise(transportInstanceId, this);
                    eventsAttached = false;
                    transport = null;
                    connectionManager = null;
                    connID = -1;
                    transportInstanceId = -1;
                }
                // Every failure is reported the same way, as a Play error, whatever operation made
                // the probe.
                throw new StandardErrorException(StandardError.Play);
            }
            finally
            {
                // The probe socket is closed on success and failure alike.
                socket.Close();
            }
        }

        /// <summary>
        /// Without Init or a transport instance the state is reported as STOPPED, which makes
        /// CanStop and CanPause return false.
        /// </summary>
        private void GetStateFromRenderer()
        {
            if (isInit && transportInstanceId != -1)
            {
                if (!disposed)
                {
                    string state = string.Empty;
                    string status = string.Empty;
                    string speed = string.Empty;

                    try
                    {
                        VerifyDeviceAccessible();

                        transport.GetTransportInfo((uint)transportInstanceId, ref state, ref status, ref speed);
                        // Upper-cased so comparisons against PLAYING, PAUSED_PLAYBACK and the like
                        // match whatever case the renderer uses.
                        currentState = state.ToUpperInvariant();
                    }
                    catch (StandardErrorException e)
                    {
                        Logger.Log(LogLevel.CRITICAL, "GetStateFromRenderer error", e);
                        // An unreachable device is treated as stopped instead of propagating the
                        // error.
                        currentState = "STOPPED";
                    }
                    catch (SystemException e)
                    {
                        // Re-probes the device; if it is now unreachable, the
                        // StandardErrorException escapes this method and currentState is not set.
                        VerifyDeviceAccessible();

                        Logger.Log(LogLevel.CRITICAL, "GetStateFromRenderer error", e);
                        currentState = "STOPPED";
                    }
                }
            }
            else
            {
                currentState = "STOPPED";
            }
        }

        /// <summary>
        ///Sets the mute.  Defaults to master channel.
        /// </summary>
        /// <param name="fMute">Boolean indicating mute or not mute.  True to mute.  False to not mute.</param>
        /// <returns>True if changed.</returns>
        public bool SetMute(bool fMute)
        {
            if (isInit)
            {
                try
                {
                    // Targets the Master channel; success means only that the call did not throw.
                    rendererClass.SetMute((uint)rendererInstanceId, "Master", fMute);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Gets the mute state.  Defaults to master channel.
        /// </summary>
        /// <returns>Nullable boolean.  Null if unable to get mute state.  True if muted.  False is not muted.</returns>
        public bool? GetMute()
        {
            bool mute;

            if (isInit)
            {
                try
                {
                    // Null covers both not initialised and a failed query, so callers cannot tell
                    // them apart.
                    mute = false;
                    rendererClass.GetMute((uint)rendererInstanceId, "Master", ref mute);
                    return mute;
                }
                catch
                {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Sets the volume of the renderer.
        /// </summary>
        /// <param name="volume">Volume to be set.  Generally between 0 and 100.</param>
        /// <returns>Boolean indicating if change has occured.  True if occured.  False if error.</returns>
        public bool SetVolume(double volume)
        {
            if (isInit)
            {
                try
                {
                    ushort temp=0 ;
                    // The cast truncates toward zero, so 42.9 is sent as 42.
                    rendererClass.SetVolume((uint)rendererInstanceId, "Master", (ushort)volume);
                    rendererClass.GetVolume((uint)rendererInstanceId, "Master", ref temp);
                    return true;
                }
                catch (SystemException e)
                {
                    Logger.Log(LogLevel.CRITICAL, "SetVolume error ", e);
                }
            }
            // Not initialised and a thrown call both return false.
            return false;
        }

        /// <summary>
        /// Gets the current volume of the renderer.
        /// </summary>
        /// <returns></returns>
        public double GetVolume()
        {
            if (isInit)
            {
                try
                {
                    ushort volume=0;
                    rendererClass.GetVolume((uint)rendererInstanceId, "Master", ref volume);
                    return volume;
                }
                catch (SystemException e)
                {
                    Logger.Log(LogLevel.CRITICAL, "GetVolume error.", e);
                }
            }
            // -1 signals not initialised or a failed query, since a real ushort volume is never
            // negative.
            return -1;
        }

        /// <summary>
        /// Asks the Renderer for the supported protocol info and returns it.
        /// </summary>
        /// <returns>Comma delimited protocol info.</returns>
        internal string GetProtocolSinkInfo()
        {
            string sourceProtocols = string.Empty;
            string sinkProtocols = string.Empty;
            // GetProtocolInfo fills both lists; only the sink list, the formats the renderer
            // accepts, is returned.
            connectionManager.GetProtocolInfo(ref sourceProtocols, ref sinkProtocols);
            return sinkProtocols;
        }

        /// <summary>
        /// Tells the renderer to play the media item.
        /// </summary>
        public bool Play(PlayListItem item)
        {
            // A failed reachability probe aborts before Init, so an unreachable renderer is never
            // initialised here.
            try
            {
                VerifyDeviceAccessible();
                ReattachEvents(renderer, item.LibraryContainer.Server);
            }
            catch
            {
                return false;
            }


            // ReattachEvents above does nothing before Init, so the first Play initialises here; a
            // failed Init leaves isInit false and Play returns false.
            if (!isInit)
            {
                Init(renderer, item.LibraryContainer.Server);
            }
            if (!isInit)
            {
                return false;
            }

            Resolution selectedResolution;

            // Get right resolution and Parse
            try
            {
                // Asking again for the item already loaded and paused resumes it at its stored
                // position; any other item, or a non-resumable state, restarts playback.
                if (CanResume && item == currentItem)
                {
                    return Resume(item);
                }
                else
                {
                    currentItem = item;
                    // Picks which resource of the item to stream for this renderer; its protocol,
                    // URL and duration drive the rest of this method.
                    selectedResolution = renderer.ResolutionSelector.GetBestResolution(renderer, item);

                    Logger.Log(LogLevel.DEBUG, "Final Selected Resolution {0}\n", selectedResolution.ToString());
                    try
                    {
                        // Remembered so ReattachEvents can prepare a new connection with the same
                        // protocol after a teardown.
                        lastProtocol = selectedResolution.Protocol;

                        //if no connection has been established before launch one
                        if (connID < 0)
                            connectionManager.PrepareForConnection(selectedResolution.Protocol, string.Empty, 0, "Input", ref connID, ref transportInstanceId, ref rendererInstanceId);
                        // The connection is prepared above before Advise here, because Advise
                        // needs the instance ids that PrepareForConnection fills in.
                        if (!eventsAttached)
                        {
                            rendererClass.Advise(rendererInstanceId, this);
                            transport.Advise(transportInstanceId, this);
                            eventsAttached = true;
                        }

                        /*The behavior of most DLNA renderers is to complete
                        * even if they're currently playing, just to be sure
                        * we stop first.  There must be a better way.
                        */
                        try
                        {
                            // Only states other than IDLE and STOPPED are stopped; a failed Stop
                            // is logged and playback setup continues.
                            if (CanStop)
                                transport.Stop((uint)transportInstanceId);
                        }
                        catch (SystemException e)
                        {
                            Logger.Log(LogLevel.CRITICAL, "Play error", e);
                        }

                        var metadata = string.Empty;
                        ContentDirectoryClass contentDirectory = new ContentDirectoryClass();
                        // A separate content directory client is bound to the item's server so the
                        // item's DIDL-Lite metadata can be requested fresh.
                        contentDirectory.Init(item.LibraryContainer.Server.InternalDevice);

                        // The cached container metadata is only the starting value; a successful
                        // Browse overwrites it through the ref argument.
                        metadata = item.LibraryContainer.Metadata;

                        uint numberReturned = 0;
                        uint totalMatches = 0;
                        uint updateId = 0;

                        try
                        {
                            // BrowseMetadata with index 0 and count 1 returns the single object
                            // named by the container id, with all properties (*).
                            contentDirectory.Browse(item.LibraryContainer.Id, "BrowseMetadata", "*", 0, 1, string.Empty, ref metadata, ref numberReturned, ref totalMatches, ref updateId);
                        }
                        catch
                        {
                            // On failure the metadata becomes empty rather than keeping the cached
                            // value, and SanitizeMetadata then leaves it empty.
                            metadata = string.Empty;
                        }

                        // Passing only the chosen resolution strips every other res element, so
                        // the renderer sees just the stream it is told to play.
                        SanitizeMetadata(ref metadata, new List<Resolution> { selectedResolution });

                        try
                        {                            
                            Logger.Log(LogLevel.INFO, "SetAVTransportURI {0}, {1}",
                                            Helper.UrlCleanup(selectedResolution.Url), metadata.Replace("//127.0.0.1", "//" + renderer.NetworkInterfaceAddress.ToString()));

                            transport.SetAVTransportURI((uint)transportInstanceId,
                                Helper.UrlCleanup(selectedResolution.Url),
                                metadata.Replace("//127.0.0.1", "//" + renderer.NetworkInterfaceAddress.ToString()));
                        }
                        catch
                        {
                            // If the call with metadata throws, the URI is retried with empty
                            // metadata; a second failure reaches the outer catch and Play returns
                            // false.
                            Logger.Log(LogLevel.CRITICAL, "SetAVTransportURI {0}",
                                            Helper.UrlCleanup(selectedResolution.Url));

                            transport.SetAVTransportURI((uint)transportInstanceId,
                                Helper.UrlCleanup(selectedResolution.Url), string.Empty);
                        }

                        // Set only after the URI is accepted, so a failed Play keeps the previous
                        // track's duration.
                        currentTrackDuration = selectedResolution.Duration;

                        // Speed "1" requests normal-speed playback under the UPnP AVTransport Play
                        // action.
                        transport.Play((uint)transportInstanceId, "1");

                        return true;
                    }
                    catch (SystemException e)
                    {
                        Logger.Log(LogLevel.CRITICAL, "Play error", e);
                    }
                }
            }
            catch (SystemException) { }

            // Reached when resolution selection, connection setup or the transport calls throw.
            return false;
        }

        /// <summary>
        ///  Pauses the currently playing track.
        /// </summary>
        public bool Pause(PlayListItem item)
        {
            try
            {
                VerifyDeviceAccessible();
                ReattachEvents(renderer, item.LibraryContainer.Server);
            }
            catch
            {
                return false;
            }

            if (!isInit)
            {
                Init(renderer, item.LibraryContainer.Server);
            }
            if (!isInit)
            {
                return false;
            }

            // Only a renderer reporting PLAYING is paused; in any other state nothing is sent and
            // false is returned.
            if (CanPause)
            {
                try
                {
                    transport.Pause((uint)transportInstanceId);

                    return true;
                }
                catch (SystemException e)
                {
                    Logger.Log(LogLevel.CRITICAL, "Pause error", e);
                }
            }

            return false;
        }

        /// <summary>
        /// Stop the currently playing track.
        /// </summary>
        public bool Stop(PlayListItem item)
        {
            try
            {
                VerifyDeviceAccessible();
                ReattachEvents(renderer, item.LibraryContainer.Server);
            }
            catch
            {
                return false;
            }

            if (!isInit)
            {
                Init(renderer, item.LibraryContainer.Server);
            }
            if (!isInit)
            {
                return false;
            }

            try
            {
                // Stop is sent whatever the current state, unlike the CanStop check in Play.
                transport.Stop((uint)transportInstanceId);

                if (eventsAttached)
                {
                    // Clearing connID makes the next ReattachEvents or Play prepare a fresh
                    // connection; the instance ids keep their old values until then.
                    connID = -1;

                    // After unsubscribing, renderer events are not delivered until ReattachEvents
                    // or Play advises again.
                    transport.Unadvise(transportInstanceId, this);
                    rendererClass.Unadvise(rendererInstanceId, this);

                    //Reset
                    eventsAttached = false;
                }

                return true;
            }
            catch (SystemException e)
            {
                Logger.Log(LogLevel.CRITICAL, "Stop", e);
            }
            return false;
        }

        /// <summary>
        /// Resume the current track.
        /// <param name="item">PlayListItem currently assigned to the renderer.</param>
        /// </summary>
        public bool Resume(PlayListItem item)
        {

            // Unlike the other operations, Resume initialises before probing the device.
            if (!isInit)
            {
                Init(renderer, item.LibraryContainer.Server);
            }
            if (!isInit)
            {
                return false;
            }

            try
            {
                VerifyDeviceAccessible();
                ReattachEvents(renderer, item.LibraryContainer.Server);
            }
            catch
            {
                return false;
            }

            // Requires PAUSED_PLAYBACK and a Play action; otherwise nothing is sent and false is
            // returned.
            if (CanResume)
            {
                try
                {

                    // The item's stored position is compared with the renderer's actual one, e.g.
                    // a stored 00:01:30 against an actual 00:01:10 leads to a seek after play
                    // starts.
                    TimeSpan requestedPosition = item.CurrentPosition.Position;
                    PlayListItemPosition actualPosition = GetCurrentTrackPosition(item);

                    if (actualPosition.Position != requestedPosition)
                    {
                        //Resume, then seek.
                        transport.Play((uint)transportInstanceId, "1");
                        // Seek acts only if the renderer already reports PLAYING and offers Seek;
                        // its result does not change the outcome, so Resume returns true once Play
                        // has been sent.
                        Seek(item, requestedPosition);
                    }
                    else
                    {
                        transport.Play((uint)transportInstanceId, "1");
                    }

                    return true;
                }
                catch (SystemException e)
                {
                    Logger.Log(LogLevel.CRITICAL, "Resume error", e);
                }
            }

            return false;
        }

        /// <summary>
        /// Seek.  Not yet tested.  Not fully implemented.
        /// </summary>
        /// <param name="item">PlayListItem currently assigned to the renderer.</param>
        /// <param name="position">TimeSpan indicating position to seek.</param>
        /// <returns>Boolean indicating succeess or failure.</returns>
        public bool Seek(PlayListItem item, TimeSpan position)
        {
            // An uninitialised control cannot seek.
            if (isInit)
            {
                try
                {
                    VerifyDeviceAccessible();
                    ReattachEvents(renderer, item.LibraryContainer.Server);
                }
                catch
                {
                    return false;
                }

                try
                {
                    uint track = 0;
                    string duration = string.Empty;
                    string metaData = string.Empty;
                    string trackURI = string.Empty;
                    string nextURI = string.Empty;
                    string nextURIMetaData = string.Empty;
                    string playMedium = string.Empty;
                    string recordMedium = string.Empty;
                    string writeStatus = string.Empty;

                    // The media duration from GetMediaInfo decides whether seeking is possible at
                    // all.
                    transport.GetMediaInfo((uint)transportInstanceId, ref track, ref duration, ref metaData, ref trackURI, ref nextURI, ref nextURIMetaData, ref playMedium, ref recordMedium, ref writeStatus);

                    // A duration of 00:00:00 returns false; one that fails to parse throws, is
                    // logged below, and also ends in false.
                    if (TimeSpan.Parse(duration).TotalSeconds == 0)
                    {
                        //Cannot seek if we have no duration.  And we cannot build one.
                        return false;
                    }

                    PlayState state = GetCurrentState();

                    // Seeking is only attempted while playing; a paused or stopped renderer
                    // returns false.
                    if (state == PlayState.Play)
                    {
                        /*For some reason, the actions have not been yet
                        * reported by the renderer, wait.
                        */
                        string actions = string.Empty;
                        // With attemptCount starting at 1 the loop body runs once: a single query,
                        // followed by one 500 ms pause if Seek was not listed.
                        int attemptCount = 1;
                        while ((attemptCount--) > 0)
                        {
                            transport.GetCurrentTransportActions((uint)transportInstanceId, ref actions);
                            if (actions.Contains("Seek"))
                            {
                                break;
                            }
                            Thread.Sleep(500);
                        }

                        // Tests the actions string from that single query.
                        if (actions.Contains("Seek"))
                        {
                            PlayListItemPosition currentPosition = GetCurrentTrackPosition(item);

                            // The target must lie before the track duration; a position at or past
                            // the end is refused with false.
                            if (position < currentPosition.Duration)
                            {
                                // REL_TIME targets are sent as HH:MM:SS; fractions and whole days
                                // are dropped, e.g. 1:05:07.8 becomes 01:05:07.
                                transport.Seek((uint)transportInstanceId, "REL_TIME", string.Format("{0:D2}:{1:D2}:{2:D2}", position.Hours, position.Minutes, position.Seconds));
                                return true;
                            }
                        }
                    }
                }
                catch (SystemException e)
                {
                    Logger.Log(LogLevel.CRITICAL, "Seek error", e);
                }
            }
            return false;
        }


        /// <summary>
        /// Builds a fresh set of toolkit objects and binds them to this renderer and the item's
        /// server; connectionManager.Init joins the transport and rendering control to the same
        /// connection manager.
        /// </summary>
        private void Init(Renderer renderer, MediaServer.Server server)
        {
            try
            {
                if (!disposed)
                {
                    connectionManager = new AVConnectionManagerClass();
                    rendererClass = new RenderingControlClass();
                    AVTransportClass avTransport = new AVTransportClass();
                    transport = new TransportHelper(avTransport);

                    connectionManager.Init(renderer.InternalDevice, server.InternalDevice, avTransport, rendererClass);

                    isInit = true;
                }
            }
            catch (SystemException e)
            {
                Logger.Log(LogLevel.CRITICAL, "Init error: ", e);

                // On failure the partly built COM objects are released and nulled, and isInit
                // stays false so the next operation retries Init.
                if (transport != null)
                    Marshal.ReleaseComObject(transport.Transport);
                if (rendererClass != null)
                    Marshal.ReleaseComObject(rendererClass);
                if (connectionManager != null)
                    Marshal.ReleaseComObject(connectionManager);

                transport = null;
                rendererClass = null;
                connectionManager = null;
            }
        }

        private void ReattachEvents(Renderer renderer, MediaServer.Server server)
        {
            Logger.Log(LogLevel.DEBUG, "ReattachEvents");
            // Runs only after Init and only while detached, so once events are attached again
            // further calls do nothing.
            if (!eventsAttached && isInit)
            {
                // connID is negative after Stop or after a failed probe; a new connection must be
                // prepared before Advise can use the instance ids.
                if (connID < 0)
                {
                    //if we rebuild the cm we lost the corresponding mapping in server
                    if (connectionManager == null)
                    {
                        // Rebuilds the objects dropped by VerifyDeviceAccessible; if binding
                        // fails, connectionManager is nulled again and the method returns with
                        // events still detached, so the next call retries.
                        connectionManager = new AVConnectionManagerClass();
                        rendererClass = new RenderingControlClass();
                        AVTransportClass avTransport = new AVTransportClass();
                        transport = new TransportHelper(avTransport);
                        try
                        {
                            connectionManager.Init(renderer.InternalDevice, server.InternalDevice, avTransport, rendererClass);
                        }
                        catch
                        {
                            connectionManager = null;
                            return;
                        }
                    }
                    // Uses the protocol of the last Play; the call fills connID and both instance
                    // ids.
                    connectionManager.PrepareForConnection(lastProtocol, string.Empty, 0, "Input", ref connID, ref transportInstanceId, ref rendererInstanceId);
                }
                rendererClass.Advise(rendererInstanceId, this);
                transport.Advise(transportInstanceId, this);

                // After resubscribing, the current state and actions are pushed straight to the
                // renderer, bypassing the moderated sinks, so it does not keep values from before
                // the gap.
                GetStateFromRenderer();
                this.renderer.Update("TransportState", currentState);


                transport.GetCurrentTransportActions((uint)transportInstanceId, ref currentActions);
                this.renderer.Update("CurrentTransportActions", currentActions);

                eventsAttached = true;
            }

        }

        /// <summary>
        /// Edits DIDL-Lite through the ref argument; the result is assigned only after every step
        /// succeeds, so any exception, including an empty or unparsable input, leaves the string
        /// untouched.
        /// </summary>
        private static void SanitizeMetadata(ref string Result, IList<Resolution> allowedResolutions)
        {
            try
            {
                XDocument xml = XDocument.Parse(Result);
                XmlNamespaceManager xnm = new XmlNamespaceManager(new NameTable());
                // XPath needs a prefix for DIDL-Lite's default namespace, hence the def alias.
                xnm.AddNamespace("def", "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/");

                XNamespace ns = "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/";
                // Only the first item element is considered; a document with no item throws below
                // and is left unchanged.
                XElement element = xml.Root.Element(ns + "item");

                if (element.Attribute("refID") != null)
                    element.Attribute("refID").Remove();

                // res elements are copied into a list first, because removing nodes while the
                // XPath query is being enumerated would change the tree under the iterator.
                List<XElement> resElements = new List<XElement>();
                foreach (var res in xml.XPathSelectElements("/def:DIDL-Lite/def:item/def:res", xnm))
                {
                    resElements.Add(res);
                }

                foreach (var res in resElements)
                {
                    // A res is kept only when its protocolInfo exactly equals an allowed Protocol
                    // string, e.g. http-get:*:audio/mpeg:* matches only that same string; a res
                    // without protocolInfo throws and aborts the whole edit.
                    bool isAllowed = false;
                    foreach (Resolution resolution in allowedResolutions)
                    {
                        //If the protocol info on the parsed media container
                        //is not supported by the renderer, remove it.
                        if (resolution.Protocol == res.Attribute("protocolInfo").Value)
                        {
                            isAllowed = true;
                            break;
                        }
                    }

                    if (!isAllowed)
                        res.Remove();
                }

                // XDocument.ToString omits any XML declaration, and SaveOptions.None indents the
                // output.
                Result = xml.ToString(SaveOptions.None);
            }
            catch { }
        }
        #endregion

        #region Implement IDisposable
        public void Dispose()
        {
            Dispose(true);
            // The finalizer is suppressed because the COM objects have already been released.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the three COM objects once; the disposed flag makes repeat calls no-ops, and
        /// clearing isInit makes later operations return false because Init no longer runs. The
        /// same release runs from the finalizer with disposing false.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (transport != null)
                    Marshal.ReleaseComObject(transport.Transport);
                if (rendererClass != null)
                    Marshal.ReleaseComObject(rendererClass);
                if (connectionManager != null)
                    Marshal.ReleaseComObject(connectionManager);

                transport = null;
                rendererClass = null;
                connectionManager = null;
                disposed = true;
                isInit = false;
            }
        }

        ~RendererControl()
        {
            Dispose(false);
        }
        #endregion

        #region IEventSink2 Members

        public void OnStateChangedLong(string pszStateVariableName, int nValue)
        {
            Logger.Log(LogLevel.DEBUG, String.Format("OnStateChanged {0} - {1}", pszStateVariableName, nValue));
            // Numeric events are converted to strings so all three callbacks share StateChanged.
            StateChanged(pszStateVariableName, nValue.ToString());
        }

        public void OnStateChangedLongWithChannel(string pszStateVariableName, string pszChannel, int nValue)
        {
            Logger.Log(LogLevel.DEBUG, String.Format("OnStateChanged {0}({1}) - {2}", pszStateVariableName, pszChannel, nValue));
            StateChanged(pszStateVariableName, nValue.ToString());
        }

        public void OnStateChangedString(string pszStateVariableName, string pszValue)
        {
            Logger.Log(LogLevel.DEBUG, String.Format("OnStateChanged {0} - {1}", pszStateVariableName, pszValue));
            StateChanged(pszStateVariableName, pszValue);
        }
        #endregion

        #region State Variables
        /// <summary>
        /// Fires when a sink raises PropertyChanged and forwards its current Value under the UPnP
        /// variable name.
        /// </summary>
        private void transportState_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            renderer.Update("TransportState", transportState.Value);
        }
        private void transportActions_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            renderer.Update("CurrentTransportActions", transportActions.Value);
        }
        #endregion

        #region Events
        private void StateChanged(string message, string value)
        {
            Logger.Log(LogLevel.INFO, "Renderer state changed: {0} - {1}", message, value);
            if (renderer != null)
            {
                // Variable names are compared case-insensitively; unrecognised names are only
                // logged.
                if (message.Equals("TransportState", StringComparison.OrdinalIgnoreCase))
                {
                    // Transport state and actions go through the moderated sinks, whose handlers
                    // call Renderer.Update; the other variables are forwarded directly.
                    transportState.SetValue(value);                    
                }
                else if (message.Equals("TransportStatus", StringComparison.OrdinalIgnoreCase))
                {
                    //Eden
                    renderer.Update("TransportStatus", value);
                }
                else if (message.Equals("CurrentTransportActions", StringComparison.OrdinalIgnoreCase))
                {
                    transportActions.SetValue(value);
                }
                else if (message.Equals("Mute", StringComparison.OrdinalIgnoreCase))
                {
                    //For some reason 360 treats the Mute notification as a volume notification.
                    renderer.Update("Volume", value);
                }
                else if (message.Equals("Volume", StringComparison.OrdinalIgnoreCase))
                {
                    renderer.Update("Volume", value);
                }
            }
        }
        #endregion

    }
}

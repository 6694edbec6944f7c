using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Timers;

using FenviVo.Net;
using FenviVo.Events;
using FenviVo.Generic;
using FenviVo.Common;
using FenviVo.Audio;
using FenviVo.Stubs;

using Timer = System.Timers.Timer;

namespace FenviVo.Grabber
{
    /// <summary>
    /// Sends a grabber's frames to its viewers while it is active. In client mode the frames go to
    /// the media server, which the encoder pings and announces itself to (CamIDReport) and which
    /// connects to the camera with a CamConnReq; in server mode (direct broadcast) viewers connect
    /// to the grabber itself with a CamConnReq. Each connected peer is a FrameEncoderClient with
    /// its own stream quality, packet length and pause flag. On each capture timer tick it takes a
    /// frame from the grabber's camera (the stand-in of stubs/Camera) and passes it to
    /// DistributeFrame; subclasses read their frames on the tick in their own way.
    /// </summary>
    public class FrameEncoder
    {
        /// <summary>
        /// The capture timer's rate until a subclass sets its own: the highest rate a client takes
        /// (FrameStreamQuality.MAX_FRAME_RATE counts fifths of a frame per second).
        /// </summary>
        public const int DEFAULT_FRAME_RATE = FrameStreamQuality.MAX_FRAME_RATE / 5;
        /// <summary>
        /// Sound recorder frames: 20 ms of 8 kHz 16-bit mono pcm.
        /// </summary>
        public const int AUDIO_FRAME_LENGTH = 320;

        // protected members
        protected Grabber _owner = null;
        protected object _lock = new object();
        protected Timer _captureTimer = null;
        /// <summary>
        /// Set by the subclass after each successful PingProxy.
        /// </summary>
        protected DateTime _lastPingTime = DateTime.MinValue;
        protected DateTime _lastPingSent = DateTime.MinValue;
        protected DateTime _lastProxyReply = DateTime.MinValue;
        /// <summary>
        /// The link to the media server in client mode, the UDP listener in server mode; null for
        /// a TCP server, whose connections each have their own handler.
        /// </summary>
        protected CommHandler _commHandler = null;
        protected TcpServer _server = null;
        protected bool _serverMode = false;
        protected string _user = "";
        /// <summary>
        /// FrameEncoderClient and its FrameStreamQuality, both by the client's hash.
        /// </summary>
        protected Hashtable _clients = new Hashtable();
        protected Hashtable _qualities = new Hashtable();
        protected ImageCodecInfo _codec = null;
        protected AudioManager _soundRecorder = null;
        protected long _audioTimestamp = 0;
        protected long _frameTimestamp = 0;
        protected string _device = "";

        public event GrabberStateEventHandler StateEventHandler;
        public event FrameEncoderEventHandler EncoderEventHandler;

        #region constructor
        public FrameEncoder(Grabber owner)
        {
            _owner = owner;
            foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageEncoders())
            {
                if (codec.MimeType.Equals("image/jpeg"))
                {
                    _codec = codec;
                }
            }
        }
        #endregion constructor

        #region start and stop
        /// <summary>
        /// Opens the media link (client mode: to the media server at ep; server mode: a listener
        /// for viewers), both on local port mediaBasePort + the profile's id, starts the sound
        /// recorder when the profile has audio on, and the capture timer.
        /// </summary>
        public virtual bool Start(string device,
            IPEndPoint ep,
            int mediaBasePort,
            eTransport transport,
            bool serverMode,
            string user)
        {
            lock (_lock)
            {
                _serverMode = serverMode;
                _user = user;
                _device = device;
                _lastPingTime = DateTime.MinValue;
                _lastPingSent = DateTime.MinValue;
                ushort port = (ushort)(mediaBasePort + Math.Max(0, _owner.Profile.ID));
                bool started = false;
                try
                {
                    if (serverMode && transport == eTransport.tcp)
                    {
                        _server = new TcpServer(port);
                        _server.NetEventHandler += new NetEventHandler(OnNetEvent);
                        _server.InternalEventHandler += new InternalEventHandler(OnInternalEvent);
                        started = _server.Init();
                    }
                    else
                    {
                        if (serverMode)
                        {
                            _commHandler = new UdpCommHandler(port);
                        }
                        else if (transport == eTransport.tcp)
                        {
                            _commHandler = new TcpCommHandler(ep);
                        }
                        else
                        {
                            _commHandler = new UdpCommHandler(port, ep);
                        }
                        _commHandler.NetEventHandler += new NetEventHandler(OnNetEvent);
                        _commHandler.ErrorEventHandler += new Events.ErrorEventHandler(OnErrorEvent);
                        started = _commHandler.Init();
                        if (started && !serverMode)
                        {
                            // the first message to the media server tells it which camera this is
                            started = _commHandler.Send(new CamIDReport(eOriginatorType.broadcaster, _owner.Guid, user, _owner.Profile.Alias, _owner.Profile.ID).Serialize(eSerializationVersion.v1));
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.WriteLog(String.Format("FrameEncoder: {0}", e.Message), Logger.LogLevel.ERROR);
                    started = false;
                }

                if (!started)
                {
                    CloseLinks();
                    NotifyStateEventListeners(new GrabberStateEventArgs(_owner.Profile.Mode, eGrabberState.error, serverMode ? "Media port unavailable." : "Media server inaccessible.", !serverMode));
                    return false;
                }

                if (_owner.Profile.AudioOn)
                {
                    StartSoundRecorder(_owner.Profile.AudioDevice);
                }

                _captureTimer = new Timer(1000.0 / DEFAULT_FRAME_RATE);
                _captureTimer.Elapsed += new ElapsedEventHandler(OnCaptureTimer);
                _captureTimer.AutoReset = true;
                _captureTimer.Start();
                Logger.WriteLog(String.Format("FrameEncoder: started {0} on port {1} ({2}, {3})", _owner.Profile.Alias, port, transport, serverMode ? "server mode" : "client mode, media server " + ep), Logger.LogLevel.INFO);
            }
            NotifyStateEventListeners(new GrabberStateEventArgs(_owner.Profile.Mode, eGrabberState.running));
            return true;
        }

        /// <summary>
        /// Stops the timer and the sound recorder, tells each client its session ended and closes
        /// the media link. The links are closed outside the lock, so a net event that waits for
        /// it can't hold up their threads' ending.
        /// </summary>
        public virtual void Stop()
        {
            ArrayList clients = null;
            lock (_lock)
            {
                if (_captureTimer != null)
                {
                    _captureTimer.Stop();
                    _captureTimer.Elapsed -= new ElapsedEventHandler(OnCaptureTimer);
                    _captureTimer.Dispose();
                    _captureTimer = null;
                }
                StopSoundRecorder();
                lock (_clients)
                {
                    clients = new ArrayList(_clients.Values);
                    _clients.Clear();
                    _qualities.Clear();
                }
                foreach (FrameEncoderClient client in clients)
                {
                    CommHandler commHandler = GetCommHandler(client);
                    if (commHandler != null)
                    {
                        commHandler.SendTo(new MobileEndOfVideoSession(eOriginatorType.broadcaster).Serialize(eSerializationVersion.v1), client.RemoteEP);
                    }
                }
            }
            CloseLinks();
            NotifyStateEventListeners(new GrabberStateEventArgs(_owner.Profile.Mode, eGrabberState.idle));
        }

        private void CloseLinks()
        {
            CommHandler commHandler = _commHandler;
            TcpServer server = _server;
            _commHandler = null;
            _server = null;
            if (commHandler != null)
            {
                commHandler.UnInit();
            }
            if (server != null)
            {
                server.UnInit();
            }
        }

        /// <summary>
        /// Sets the capture timer to the given frames per second.
        /// </summary>
        protected void SetFrameRate(int framesPerSecond)
        {
            if (_captureTimer != null && framesPerSecond > 0)
            {
                _captureTimer.Interval = 1000.0 / framesPerSecond;
            }
        }

        protected bool IsClientMode()
        {
            return !_serverMode;
        }

        /// <summary>
        /// Pings the media server. The media server answers each ping with its own, so a ping that
        /// can't be sent, or an earlier ping left unanswered, means it is out of reach.
        /// </summary>
        protected bool PingProxy()
        {
            bool answered = _lastPingSent == DateTime.MinValue || _lastProxyReply >= _lastPingSent;
            _lastPingSent = DateTime.Now;
            bool sent = _commHandler != null && _commHandler.Send(new MediaServerPing(eOriginatorType.broadcaster, 0, 0, 0, 0).Serialize(eSerializationVersion.v1));
            if (!answered || !sent)
            {
                Logger.WriteLog(String.Format("FrameEncoder: media server {0} {1}", _commHandler != null ? _commHandler.RemoteEP : null, sent ? "did not answer" : "unreachable"), Logger.LogLevel.ERROR);
            }
            return answered && sent;
        }

        /// <summary>
        /// Client mode pings the proxy at most once every 5 seconds. False when the tick is to be
        /// skipped: there is no comm handler, or the ping failed, which reports an error with
        /// restart requested.
        /// </summary>
        protected bool KeepProxyPinged(eGrabberMode mode)
        {
            if (IsClientMode() && DateTime.Now.Subtract(_lastPingTime).TotalSeconds > 5)
            {
                if (_commHandler == null)
                {
                    return false;
                }
                if (!PingProxy())
                {
                    NotifyStateEventListeners(new GrabberStateEventArgs(mode, eGrabberState.error, "Media server inaccessible.", true));
                    return false;
                }
                _lastPingTime = DateTime.Now;
            }
            return true;
        }
        #endregion start and stop

        #region frame capturing
        /// <summary>
        /// Takes the camera's next frame, at the stream frame size of the client settings.
        /// </summary>
        protected virtual void OnCaptureTimer(object source, ElapsedEventArgs eea)
        {
            // The timer can still fire after it has been cleared.
            if (_captureTimer == null)
            {
                return;
            }

            lock (_lock)
            {
                if (KeepProxyPinged(_owner.Profile.Mode))
                {
                    DistributeFrame(CameraStandIn.Capture(_device, _owner.FrameSize), _frameTimestamp++);
                }
            }
        }

        /// <summary>
        /// Sends an image to each client (a null image ends the stream: each client is told its
        /// session ended) and tells the listeners.
        /// </summary>
        protected void DistributeFrame(Image image, long timestamp)
        {
            foreach (FrameEncoderClient client in GetClients())
            {
                CommHandler commHandler = GetCommHandler(client);
                if (image != null)
                {
                    client.HandleFrame(image, timestamp, commHandler);
                }
                else if (commHandler != null)
                {
                    commHandler.SendTo(new MobileEndOfVideoSession(eOriginatorType.broadcaster).Serialize(eSerializationVersion.v1), client.RemoteEP);
                }
            }
            NotifyEncoderEventListeners(image != null ? new FrameEncoderEventArgs(FrameEncoderEventArgs.eType.frame, image) : new FrameEncoderEventArgs(FrameEncoderEventArgs.eType.end_of_stream));
        }

        /// <summary>
        /// Sends a pcm audio frame to each client.
        /// </summary>
        protected void DistributeAudio(byte[] data, long timestamp)
        {
            _owner.HandleAudio(data);
            foreach (FrameEncoderClient client in GetClients())
            {
                client.SendFrame(data, timestamp, GetCommHandler(client), eFrameFormat.pcm);
            }
        }

        protected ArrayList GetClients()
        {
            lock (_clients)
            {
                return new ArrayList(_clients.Values);
            }
        }

        protected CommHandler GetCommHandler(FrameEncoderClient client)
        {
            TcpServer server = _server;
            return server != null ? server.GetCommHandler(client.RemoteEP) : _commHandler;
        }
        #endregion frame capturing

        #region sound recorder
        protected bool StartSoundRecorder(string device)
        {
            try
            {
                _soundRecorder = new AudioManager(device, device);
                _soundRecorder.FrameRecordFinished += new AudioManager.RecordFrameFinishHandler(OnSoundFrame);
                if (_soundRecorder.Record(AUDIO_FRAME_LENGTH, false))
                {
                    return true;
                }
                Logger.WriteLog(String.Format("FrameEncoder: sound recorder {0} did not start", device), Logger.LogLevel.ERROR);
            }
            catch (Exception e)
            {
                Logger.WriteLog(String.Format("FrameEncoder: sound recorder {0}: {1}", device, e.Message), Logger.LogLevel.ERROR);
            }
            StopSoundRecorder();
            return false;
        }

        protected void StopSoundRecorder()
        {
            if (_soundRecorder != null)
            {
                _soundRecorder.FrameRecordFinished -= new AudioManager.RecordFrameFinishHandler(OnSoundFrame);
                _soundRecorder.StopRecorder();
                _soundRecorder = null;
            }
        }

        private void OnSoundFrame(byte[] frame)
        {
            DistributeAudio(frame, _audioTimestamp++);
        }
        #endregion sound recorder

        #region obtaining messages from media server and viewers
        /// <summary>
        /// Any message from a client counts as a sign of life. Replies go back through the handler
        /// the message came by.
        /// </summary>
        protected virtual void OnNetEvent(object sender, NetEventArgs e)
        {
            CommHandler commHandler = sender as CommHandler;
            IPEndPoint ep = e.RemoteEndPoint;
            FrameEncoderClient client = GetClient(ep);
            if (client != null)
            {
                client.LastSeen = DateTime.Now;
            }
            try
            {
                switch (NetMessage.ExtractID(e.Data))
                {
                    case NetMessage.ID_MEDIA_SERVER_PING:
                        _lastProxyReply = DateTime.Now;
                        break;
                    case NetMessage.ID_CAM_CONNECTION_REQUEST:
                        {
                            CamConnReq req = new CamConnReq(e.Data);
                            if (!req.IsValid)
                            {
                                break;
                            }
                            if (!req.Guid.Equals(_owner.Guid))
                            {
                                commHandler.SendTo(new CamConnResp(eOriginatorType.broadcaster, "Unknown camera " + req.Guid.ToString().ToUpper()).Serialize(eSerializationVersion.v1), ep);
                                break;
                            }
                            client = AddClient(ep);
                            if (req.PacketLength > 0)
                            {
                                client.PacketLength = req.PacketLength;
                            }
                            commHandler.SendTo(new CamConnResp(eOriginatorType.broadcaster).Serialize(eSerializationVersion.v1), ep);
                            break;
                        }
                    case NetMessage.ID_PAUSE_BROADCAST:
                    case NetMessage.ID_RESUME_BROADCAST:
                        if (client != null)
                        {
                            client.Paused = NetMessage.ExtractID(e.Data) == NetMessage.ID_PAUSE_BROADCAST;
                        }
                        break;
                    case NetMessage.ID_MOBILE_SET_MEDIA_STREAM_QUALITY_REQ:
                        {
                            MobileSetMediaStreamQualityReq req = new MobileSetMediaStreamQualityReq(e.Data);
                            if (!req.IsValid)
                            {
                                break;
                            }
                            FrameStreamQuality quality = client != null ? (FrameStreamQuality)_qualities[client.Hash] : null;
                            if (quality == null)
                            {
                                commHandler.SendTo(new MobileSetMediaStreamQualityResp(eOriginatorType.broadcaster, req.Quality, "Not connected").Serialize(eSerializationVersion.v1), ep);
                                break;
                            }
                            quality.Update(req.Quality);
                            commHandler.SendTo(new MobileSetMediaStreamQualityResp(eOriginatorType.broadcaster, quality).Serialize(eSerializationVersion.v1), ep);
                            break;
                        }
                    case NetMessage.ID_MOBILE_END_OF_VIDEO_SESSION:
                        RemoveClient(ep);
                        break;
                    default:
                        // MobileMediaFrameAck and the rest only show the client is alive
                        break;
                }
            }
            catch (Exception exc)
            {
                Logger.WriteLog(String.Format("FrameEncoder: {0}", exc.Message), Logger.LogLevel.ERROR);
            }
        }

        protected virtual void OnInternalEvent(object sender, InternalEventArgs e)
        {
            if (e.Type == InternalEventArgs.eType.tClientHandlerRemoved)
            {
                RemoveClient(e.Data as IPEndPoint);
            }
        }

        protected virtual void OnErrorEvent(object sender, Events.ErrorEventArgs e)
        {
            Logger.WriteLog(String.Format("FrameEncoder: {0}", e), Logger.LogLevel.ERROR);
        }

        protected FrameEncoderClient GetClient(IPEndPoint ep)
        {
            lock (_clients)
            {
                return ep != null ? (FrameEncoderClient)_clients[(ulong)TcpServer.IP2Hash(ep)] : null;
            }
        }

        /// <summary>
        /// A new client starts at the highest rate in client mode (the media server serves the
        /// viewers) and at FrameStreamQuality's defaults in server mode.
        /// </summary>
        protected FrameEncoderClient AddClient(IPEndPoint ep)
        {
            lock (_clients)
            {
                FrameEncoderClient client = GetClient(ep);
                if (client == null)
                {
                    FrameStreamQuality quality = new FrameStreamQuality();
                    if (IsClientMode())
                    {
                        quality.FrameRate = FrameStreamQuality.MAX_FRAME_RATE;
                    }
                    EncoderParameters parameters = new EncoderParameters(1);
                    parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality.ImagePercentage);
                    client = new FrameEncoderClient(ep, quality, _codec, parameters);
                    _clients[client.Hash] = client;
                    _qualities[client.Hash] = quality;
                    Logger.WriteLog(String.Format("FrameEncoder: client {0} connected", ep), Logger.LogLevel.INFO);
                }
                return client;
            }
        }

        protected void RemoveClient(IPEndPoint ep)
        {
            lock (_clients)
            {
                FrameEncoderClient client = GetClient(ep);
                if (client != null)
                {
                    _clients.Remove(client.Hash);
                    _qualities.Remove(client.Hash);
                    Logger.WriteLog(String.Format("FrameEncoder: client {0} ended its session", ep), Logger.LogLevel.INFO);
                }
            }
        }
        #endregion obtaining messages from media server and viewers

        #region listeners
        protected void NotifyStateEventListeners(GrabberStateEventArgs e)
        {
            GrabberStateEventHandler handler = StateEventHandler;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected void NotifyEncoderEventListeners(FrameEncoderEventArgs e)
        {
            FrameEncoderEventHandler handler = EncoderEventHandler;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        #endregion listeners
    }
}

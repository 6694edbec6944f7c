using System;
using System.Drawing;
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Grabber
{
    /// <summary>
    /// One capture device under its profile. It keeps the state, the last frame and the last
    /// error, and passes state, frame and motion events on to GrabControl.
    /// </summary>
    public class Grabber
    {
        public event GrabberStateEventHandler StateEventHandler;
        public event FrameEncoderEventHandler EncoderEventHandler;
        public event EventHandler MotionDetectionEventHandler;

        private int _id;
        private GrabberProfile _profile;
        private GrabControl _app;
        private eGrabberState _state = eGrabberState.idle;
        private Image _lastFrame = null;
        private string _lastErrorDescription = "";
        private object _lock = new object();
        private FrameEncoder _encoder = null;
        private bool _direct = false;
        private eTransport _transport = eTransport.udp;
        private bool _restart = false;
        private System.Threading.Timer _restartTimer = null;

        /// <summary>
        /// Wait before a grabber whose media server was out of reach starts again (ms).
        /// </summary>
        public const int RESTART_DELAY = 2000;

        public Grabber(int id, GrabberProfile profile, GrabControl app)
        {
            _id = id;
            _profile = profile;
            _app = app;
        }

        public void Init()
        {
            Logger.WriteLog(string.Format("grabber {0}: {1} on {2}", _id, _profile.Alias, _profile.Grabber), Logger.LogLevel.INFO);
        }

        public void UnInit()
        {
            Stop();
        }

        /// <summary>
        /// A capture file as device (".lsm") plays through a FileFrameEncoder, any other device is a
        /// camera that a FrameEncoder takes its frames from: to the media server of the ip
        /// document, or, direct, to the viewers that connect on the media base port plus the
        /// profile's id.
        /// </summary>
        public bool Start(bool direct, eTransport transport, bool restart)
        {
            string device = _profile.Grabber;
            bool file = device != null && device.EndsWith("." + SystemDefinitions.FENVIVO_MEDIA_FILE_EXT, StringComparison.OrdinalIgnoreCase);

            StopEncoder();
            string user = _app.Settings.User.Login;
            FrameEncoder encoder = file ? new FileFrameEncoder(this) : new FrameEncoder(this);
            encoder.StateEventHandler += new GrabberStateEventHandler(OnEncoderStateEvent);
            encoder.EncoderEventHandler += new FrameEncoderEventHandler(OnEncoderEvent);
            lock (_lock)
            {
                _encoder = encoder;
                _direct = direct;
                _transport = transport;
                _restart = restart;
            }
            SetState(eGrabberState.starting, "");
            if (!encoder.Start(device, new MediaServer(_app.Settings.IPSettingsUrl, user).IP[0], _app.ClientSettings.MediaBasePort, transport, direct, user))
            {
                return false;
            }
            if (file && !((FileFrameEncoder)encoder).SetMedia(device, ePlayerCommand.play, 1))
            {
                StopEncoder();
                SetState(eGrabberState.error, "Cannot play " + device);
                return false;
            }
            return true;
        }

        public void Stop()
        {
            StopEncoder();
            SetState(eGrabberState.idle, "");
        }

        /// <summary>
        /// The encoder's listeners are taken off first: its last events (idle, aborted) are the
        /// grabber's own to tell.
        /// </summary>
        private void StopEncoder()
        {
            FrameEncoder encoder;
            lock (_lock)
            {
                encoder = _encoder;
                _encoder = null;
                if (_restartTimer != null)
                {
                    _restartTimer.Dispose();
                    _restartTimer = null;
                }
            }
            if (encoder != null)
            {
                encoder.StateEventHandler -= new GrabberStateEventHandler(OnEncoderStateEvent);
                encoder.EncoderEventHandler -= new FrameEncoderEventHandler(OnEncoderEvent);
                encoder.Stop();
            }
            StopCapture();
        }

        /// <summary>
        /// An error that asks for a restart (the media server out of reach) starts the grabber
        /// again after RESTART_DELAY, when it was started with restart.
        /// </summary>
        private void OnEncoderStateEvent(object sender, GrabberStateEventArgs e)
        {
            if (sender != _encoder)
            {
                return;
            }
            SetState(e.State, e.Description);
            if (e.State == eGrabberState.error && e.Restart && _restart)
            {
                lock (_lock)
                {
                    if (_restartTimer == null)
                    {
                        _restartTimer = new System.Threading.Timer(new System.Threading.TimerCallback(OnRestart), sender, RESTART_DELAY, System.Threading.Timeout.Infinite);
                    }
                }
            }
        }

        private void OnRestart(object encoder)
        {
            lock (_lock)
            {
                if (encoder != _encoder)
                {
                    return;
                }
                _restartTimer = null;
            }
            Logger.WriteLog(string.Format("grabber {0}: restarting", _profile.Alias), Logger.LogLevel.INFO);
            Start(_direct, _transport, _restart);
        }

        private void OnEncoderEvent(object sender, FrameEncoderEventArgs e)
        {
            if (e.Type == FrameEncoderEventArgs.eType.frame)
            {
                _lastFrame = (Image)e.Data;
                HandleFrame(_lastFrame);
            }
            if (EncoderEventHandler != null)
            {
                EncoderEventHandler(this, e);
            }
        }

        /// <summary>
        /// Listeners hear only of a change of state.
        /// </summary>
        private void SetState(eGrabberState state, string description)
        {
            lock (_lock)
            {
                if (_state == state)
                {
                    return;
                }

                _state = state;
                _lastErrorDescription = description;
            }

            Logger.WriteLog(string.Format("grabber {0}: {1} {2}", _profile.Alias, state, description), Logger.LogLevel.INFO);

            if (StateEventHandler != null)
            {
                StateEventHandler(this, new GrabberStateEventArgs(_profile.Mode, state, description));
            }
        }

        #region capture and motion detection
        private CaptureFileWriter _captureWriter = null;
        private MotionDetector _motionDetector = null;

        /// <summary>
        /// Each frame of the grabber: with NotifyOnMotion (and a service that allows it) it
        /// feeds the motion detector, whose motion raises MotionDetectionEventHandler and, with
        /// ActivateCaptureOnMotionDetection, starts a capture of CaptureLength minutes; with
        /// SaveCapture it goes into a capture that lasts while the grabber runs. A capture that
        /// stops on low drive space puts the grabber in error, with the description; with
        /// SaveCapture it starts again when the grabber does.
        /// </summary>
        private void HandleFrame(Image frame)
        {
            MotionSettings motion = _profile.MotionSettings;
            if (motion.NotifyOnMotion && _app.IsMotionDetectionAllowed)
            {
                if (_motionDetector == null)
                {
                    _motionDetector = new MotionDetector(motion);
                }
                if (_motionDetector.Detect(frame, DateTime.Now))
                {
                    Logger.WriteLog(string.Format("grabber {0}: motion level {1:F2}", _profile.Alias, _motionDetector.MotionLevel), Logger.LogLevel.INFO);
                    if (motion.ActivateCaptureOnMotionDetection && _captureWriter == null)
                    {
                        StartCapture(DateTime.Now.AddMinutes(motion.CaptureLength));
                    }
                    if (MotionDetectionEventHandler != null)
                    {
                        MotionDetectionEventHandler(this, EventArgs.Empty);
                    }
                }
            }
            if (_profile.SaveCapture && _captureWriter == null && _state == eGrabberState.running)
            {
                StartCapture(DateTime.MaxValue);
            }
            CaptureFileWriter writer = _captureWriter;
            if (writer != null && !writer.WriteFrame(frame))
            {
                _captureWriter = null;
                if (writer.LastErrorDescription != "")
                {
                    SetState(eGrabberState.error, writer.LastErrorDescription);
                }
            }
        }

        /// <summary>
        /// Each audio frame of the grabber goes into its capture, when one runs.
        /// </summary>
        internal void HandleAudio(byte[] data)
        {
            CaptureFileWriter writer = _captureWriter;
            if (writer != null)
            {
                writer.WriteAudio(data);
            }
        }

        /// <summary>
        /// The capture plays back at the rate of the capture file the grabber plays, or at the
        /// encoder's rate for a camera.
        /// </summary>
        private void StartCapture(DateTime stopTime)
        {
            int frameRate = FrameEncoder.DEFAULT_FRAME_RATE;
            CaptureFileReader reader = CaptureFileReaderFactory.GetInstance(_profile.Grabber);
            if (reader != null && reader.Start(_profile.Grabber))
            {
                frameRate = reader.FrameRate;
                reader.Stop();
            }
            CaptureFileWriter writer = new CaptureFileWriter(frameRate, _profile.MinFreeDriveSpaceMB);
            _captureWriter = writer;
            if (!writer.Start(CaptureFileWriter.GetFileName(_profile.CaptureDir, _profile.Alias, DateTime.Now), stopTime))
            {
                _captureWriter = null;
                SetState(eGrabberState.error, writer.LastErrorDescription);
            }
        }

        private void StopCapture()
        {
            CaptureFileWriter writer = _captureWriter;
            _captureWriter = null;
            if (writer != null)
            {
                writer.Stop();
            }
            if (_motionDetector != null)
            {
                _motionDetector.Reset();
            }
        }

        /// <summary>
        /// An archive-player command for a grabber that plays a capture file: false for others.
        /// </summary>
        public bool SetMedia(string file, ePlayerCommand command, long position)
        {
            FileFrameEncoder player = _encoder as FileFrameEncoder;
            return player != null && player.SetMedia(file, command, position);
        }
        #endregion capture and motion detection

        public int ID { get { return _id; } }
        public eGrabberState State { get { return _state; } }
        public GrabberProfile Profile { get { return _profile; } }
        public Guid Guid { get { return _profile.Guid; } }
        public Image LastFrame { get { return _lastFrame; } }
        public Size FrameSize { get { return _app.ClientSettings.StreamFrameSize; } }
        public string LastErrorDescription { get { return _lastErrorDescription; } }
    }
}

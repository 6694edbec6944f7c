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

        public Grabber(int id, GrabberProfile profile, GrabControl app)
        {
            _id = id;
            _profile = profile;
            _app = app;
        }

        public void Init()
        {
            Logger.WriteLog(string.Format("grabber {0}: {1} on {2}", _id, _profile.Alias, _profile.Grabber), 8);
        }

        public void UnInit()
        {
            Stop();
        }

        /// <summary>
        /// Broadcasting needs the frame encoders, which are not in the build yet: the grabber
        /// reports an error instead, so the scheduler does not try it again and the server is told
        /// why.
        /// </summary>
        public bool Start(bool direct, eTransport transport, bool restart)
        {
            SetState(eGrabberState.error, "No frame encoder for " + _profile.Grabber);
            return false;
        }

        public void Stop()
        {
            SetState(eGrabberState.idle, "");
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

            Logger.WriteLog(string.Format("grabber {0}: {1} {2}", _profile.Alias, state, description), 8);

            if (StateEventHandler != null)
            {
                StateEventHandler(this, new GrabberStateEventArgs(_profile.Mode, state, description));
            }
        }

        public int ID { get { return _id; } }
        public eGrabberState State { get { return _state; } }
        public GrabberProfile Profile { get { return _profile; } }
        public Guid Guid { get { return _profile.Guid; } }
        public Image LastFrame { get { return _lastFrame; } }
        public string LastErrorDescription { get { return _lastErrorDescription; } }
    }
}

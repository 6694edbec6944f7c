using System;
using FenviVo.Common;

namespace FenviVo.Grabber
{
    /// <summary>
    /// The settings of one grabber as GrabberProfileDatabase keeps them, its schedule (on, off,
    /// always on) among them, plus its publishing point, which the database does not store: a
    /// loaded profile publishes under its guid.
    /// </summary>
    public class GrabberProfile
    {
        private Guid _guid;
        private string _alias;
        private int _minFreeDriveSpaceMB;
        private bool _saveCapture;
        private string _captureDir;
        private int _id;
        private string _grabber;
        private eGrabberMode _mode;
        private bool _public;
        private bool _audioOn;
        private string _audioDevice;
        private MotionSettings _motionSettings;
        private DateTime _on = DateTime.MinValue;
        private DateTime _off = DateTime.MinValue;
        private bool _alwaysOn = true;
        private string _publishingPoint;

        /// <summary>
        /// An empty guid, as in a profile written by hand, gets a new one.
        /// </summary>
        public GrabberProfile(string guid, string alias, int minFreeDriveSpaceMB, bool saveCapture, string captureDir, int id, string grabber, eGrabberMode mode, bool publik, bool audioOn, string audioDevice, MotionSettings motionSettings)
        {
            _guid = (guid == null || guid.Equals("")) ? Guid.NewGuid() : new Guid(guid);
            _alias = alias;
            _minFreeDriveSpaceMB = minFreeDriveSpaceMB;
            _saveCapture = saveCapture;
            _captureDir = captureDir;
            _id = id;
            _grabber = grabber;
            _mode = mode;
            _public = publik;
            _audioOn = audioOn;
            _audioDevice = audioDevice;
            _motionSettings = motionSettings;
            _publishingPoint = _guid.ToString().ToUpper();
        }

        public Guid Guid { get { return _guid; } }
        public string Alias { get { return _alias; } set { _alias = value; } }
        public int MinFreeDriveSpaceMB { get { return _minFreeDriveSpaceMB; } set { _minFreeDriveSpaceMB = value; } }
        public bool SaveCapture { get { return _saveCapture; } set { _saveCapture = value; } }
        public string CaptureDir { get { return _captureDir; } set { _captureDir = value; } }
        public int ID { get { return _id; } }
        /// <summary>
        /// The capture device: a camera name, or a capture file (.lsm) to broadcast.
        /// </summary>
        public string Grabber { get { return _grabber; } set { _grabber = value; } }
        public eGrabberMode Mode { get { return _mode; } set { _mode = value; } }
        public bool Public { get { return _public; } set { _public = value; } }
        public bool AudioOn { get { return _audioOn; } set { _audioOn = value; } }
        public string AudioDevice { get { return _audioDevice; } set { _audioDevice = value; } }
        public MotionSettings MotionSettings { get { return _motionSettings; } set { _motionSettings = value; } }
        public DateTime On { get { return _on; } set { _on = value; } }
        public DateTime Off { get { return _off; } set { _off = value; } }
        public bool AlwaysOn { get { return _alwaysOn; } set { _alwaysOn = value; } }
        public string PublishingPoint { get { return _publishingPoint; } set { _publishingPoint = value; } }
    }
}

/*
 * Holds a user's four notification and display preferences, and raises Modified from each setter
 * when a value is stored. Instances can be built from parallel name and value arrays, from XML or
 * from an 8-byte binary block. Matching writers produce a user_settings XML element and the binary
 * block. Constructors and both readers set the fields directly and raise no event.
 */
using System;
using System.Xml;

using FenviVo.Generic;
using FenviVo.Common;

namespace FenviVo.Common {
    public class UserSettings : IBinSerializable {
        #region protected data

        bool _showForeignCams = true;
        bool _notifyOnMotionDetection = false;
        bool _allowSystemNotifications = true;
        /// <summary>
        /// Counts below 1 are rejected by the setter, but the constructors and readers store any
        /// value they are given.
        /// </summary>
        int _minMotionNotificationInterval = 1;

        #endregion

        #region public props

        public bool ShowForeignCams {
            set {
                _showForeignCams = value;
                NotifyModifiedEventListeners();
            }
            get {
                return _showForeignCams;
            }
        }
        public bool NotifyOnMotionDetection {
            set {
                _notifyOnMotionDetection = value;
                NotifyModifiedEventListeners();
            }
            get {
                return _notifyOnMotionDetection;
            }
        }
        public bool AllowSystemNotifications {
            set {
                _allowSystemNotifications = value;
                NotifyModifiedEventListeners();
            }
            get {
                return _allowSystemNotifications;
            }
        }
        public int MinMotionNotificationInterval {
            set {
                // Zero or negative values are ignored silently and raise no event.
                if(value > 0) {
                    _minMotionNotificationInterval = value;
                    NotifyModifiedEventListeners();
                }
            }
            get {
                return _minMotionNotificationInterval;
            }
        }

        public int MinSerializedLength {
            get {
                // This works out to 1 flag byte, 2 interval bytes and 5 reserved bytes, 8 in
                // total. Serialize allocates exactly this size.
                return (sizeof(byte) + 2 + 5);
            }
        }

        #endregion

        #region ctor's

        /// <summary>
        /// Default ctor
        /// </summary>
        public UserSettings() {
            // no op
        }
        /// <summary>
        /// The interval is stored without the setter's check that it is positive.
        /// </summary>
        public UserSettings(bool showForeignCams, bool notifyOnMotionDetection, bool allowSystemNotifications, int minMotionNotificationInterval) {
            _showForeignCams = showForeignCams;
            _notifyOnMotionDetection = notifyOnMotionDetection;
            _allowSystemNotifications = allowSystemNotifications;
            _minMotionNotificationInterval = minMotionNotificationInterval;
        }
        public UserSettings(string[] fieldName, string[] fieldData) {
            // fieldName and fieldData are parallel arrays. Names that do not match any case are
            // skipped, and a shorter fieldData throws IndexOutOfRangeException.
            for(int index = 0; index < fieldName.Length; index++) {
                switch(fieldName[index]) {
                    case "show_foreign_cams":
                        // Only the exact text 1 means true. Any other text, including True, gives
                        // false.
                        _showForeignCams = (fieldData[index].Equals("1"));
                        break;
                    case "notify_on_motion":
                        _notifyOnMotionDetection = (fieldData[index].Equals("1"));
                        break;
                    case "allow_system_notifications":
                        _allowSystemNotifications = (fieldData[index].Equals("1"));
                        break;
                    case "min_motion_alert_interval":
                        // int.Parse throws on non-numeric text, and there is no catch here.
                        _minMotionNotificationInterval = int.Parse(fieldData[index]);
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// copy ctor
        /// </summary>
        /// <param name="settings"></param>
        public UserSettings(UserSettings settings) {
            // UserSettings does not override Equals, so this is a reference comparison and a fresh
            // instance always copies. A null argument throws at the first read.
            if(!Equals(settings)) {
                _showForeignCams = settings.ShowForeignCams;
                _notifyOnMotionDetection = settings.NotifyOnMotionDetection;
                _allowSystemNotifications = settings.AllowSystemNotifications;
                _minMotionNotificationInterval = settings.MinMotionNotificationInterval;
            }
        }
        /// <summary>
        /// Ctor fro use when deserializing object from xml
        /// </summary>
        /// <param name="xml"></param>
        public UserSettings(string xml) {
            FromXmlNode(xml);
        }

        #endregion

        #region Serialization methods

        public bool ToXmlNode(XmlDocument doc, XmlNode parent) {
            try {
                // parent
                XmlNode rootNode = doc.CreateElement("user_settings");
                parent.AppendChild(rootNode);

                // temp_node node
                XmlNode datanode = null;

                datanode = doc.CreateElement("show_foreign_cams");
                // bool.ToString writes True or False here, not the 1 and 0 that the array
                // constructor expects.
                datanode.InnerText = _showForeignCams.ToString();
                rootNode.AppendChild(datanode);

                datanode = doc.CreateElement("notify_on_motion");
                datanode.InnerText = _notifyOnMotionDetection.ToString();
                rootNode.AppendChild(datanode);

                datanode = doc.CreateElement("allow_system_notifications");
                datanode.InnerText = _allowSystemNotifications.ToString();
                rootNode.AppendChild(datanode);

                datanode = doc.CreateElement("min_motion_alert_interval");
                datanode.InnerText = _minMotionNotificationInterval.ToString();
                rootNode.AppendChild(datanode);

                return true;
            } catch(Exception e) {
                Logger.WriteLog(e.Message, Logger.LogLevel.ERROR);
                Logger.WriteLog(e.StackTrace, Logger.LogLevel.ERROR);
            }

            return false;
        }
        protected void FromXmlNode(string xml) {
            try {
                
                // create doc
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(xml);

                // Reads children of doc.FirstChild, the document's first node. The fallbacks are
                // the same as the field initializers, so a missing element gives the default
                // value.
                _showForeignCams = Util.GetXmlNodeData(doc.FirstChild, "show_foreign_cams", true);
                _notifyOnMotionDetection = Util.GetXmlNodeData(doc.FirstChild, "notify_on_motion", false);
                _allowSystemNotifications = Util.GetXmlNodeData(doc.FirstChild, "allow_system_notifications", true);
                _minMotionNotificationInterval = Util.GetXmlNodeData(doc.FirstChild, "min_motion_alert_interval", 1);

            } catch(Exception e) {
                Logger.WriteLog(e.Message, Logger.LogLevel.ERROR);
                Logger.WriteLog(e.StackTrace, Logger.LogLevel.ERROR);
            }
        }
        public int DeSerialize(eSerializationVersion version, byte[] arr, int offset) {

            // check whether bytes array is long enough so we can deserialize the state of the message
            if(MinSerializedLength <= (arr.Length - offset)) {
                int bytesRead = offset;

                try {
                    // settings flags
                    _showForeignCams = ((arr[bytesRead] & 0x01) != 0);
                    _notifyOnMotionDetection = ((arr[bytesRead] & 0x02) != 0);
                    _allowSystemNotifications = ((arr[bytesRead] & 0x04) != 0); 
                    bytesRead++;

                    // min motion interval
                    _minMotionNotificationInterval = BitConverter.ToUInt16(arr, bytesRead);
                    bytesRead += 2;

                    // reserved for future use
                    bytesRead += 5;

                    // Returns the index just past the 8 bytes consumed. For example, an offset of
                    // 10 returns 18, which is where the next reader starts.
                    return bytesRead;
                } catch(Exception e) {
                    Logger.WriteLog(e.Message, Logger.LogLevel.ERROR);
                    Logger.WriteLog(e.StackTrace, Logger.LogLevel.ERROR);
                }

                
            }

            return -1;
        }
        /// <summary>
        /// Writes the 8 bytes DeSerialize reads: flags, the interval as a ushort, 5 reserved
        /// bytes. version is not used.
        /// </summary>
        public byte[] Serialize(eSerializationVersion version) {
            // The array starts zeroed, so the reserved bytes are written as 0.
            byte[] data = new byte[MinSerializedLength];

            // settings flags
            data[0] = (byte)((_showForeignCams ? 0x01 : 0) | (_notifyOnMotionDetection ? 0x02 : 0) | (_allowSystemNotifications ? 0x04 : 0));

            // min motion interval
            Util.CopyArray(BitConverter.GetBytes((ushort)_minMotionNotificationInterval), 0, data, 1, 2);

            // bytes 3 to 7 are reserved for future use

            return data;
        }

        #endregion

        #region Overrided methods

        public override string ToString() {
            return String.Format("show foreign cams: {0}, notify on motion detection: {1}, system notifications: {2}, motion notif. interval: {3}",
                _showForeignCams, _notifyOnMotionDetection, _allowSystemNotifications, _minMotionNotificationInterval);
        }

        #endregion

        #region Events

        /// <summary>
        /// Only the property setters raise this event.
        /// </summary>
        public event EventHandler Modified;

        #endregion

        #region Event notifiers

        private void NotifyModifiedEventListeners() {
            if(Modified != null) {
                // Each notification carries a new EventArgs, with this settings object as sender.
                Modified(this, new EventArgs());
            }
        }

        #endregion
    }
}

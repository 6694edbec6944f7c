/*
 * Holds the status of one capture device and moves it between three forms: the fields themselves,
 * a compact byte layout, and an XML element. The constructors and Update fill the fields.
 * Serialize writes a fixed header followed by length-prefixed UTF-8 strings, and it appends five
 * more bytes when v2 is requested. ToXmlNode writes one child element per property plus the motion
 * settings. Four motion-detection values are packed into a single ushort by
 * SerializeMotionSettings and unpacked by DeSerializeMotionSettings; the byte form, the enc_prof
 * XML element and SerializedMotionSettings all use this packing.
 */
using System;
using System.Xml;
using System.Net;
using System.Drawing;
using System.Text;

using FenviVo.Generic;

namespace FenviVo.Common
{
    public partial class GrabberStatus
        : IBinSerializable
    {
        #region ctors
        /// <summary>
        /// Leaves every field at its initializer, so IP is IPAddress.Any:0, the strings are empty,
        /// and a fresh MotionSettings exists.
        /// </summary>
        public GrabberStatus()
        {
        }
        public GrabberStatus(
            int id,
            IPEndPoint ip,
            string host,
            string alias,
            string grabber,
            eTransport transport,
            string publishingPoint,
            string On,
            string Off,
            bool alwaysOn,
            eGrabberState state,
            eGrabberMode mode,
            Guid guid,
            bool capture,
            bool publik,
            string errorDescription,
            Image preview,
            bool audio,
            string audioDevice,
            MotionSettings motionSettings
            )
        {
            // Takes over the caller's MotionSettings object itself instead of unpacking values
            // into the default one. Owner stays at its empty default.
            _id = id;
            _ip = ip;
            _host = host;
            _alias = alias;
            _grabber = grabber;
            _transport = transport;
            _publishingPoint = publishingPoint;
            _on = On;
            _off = Off;
            _alwaysOn = alwaysOn;
            _state = state;
            _mode = mode;
            _guid = guid;
            _capture = capture;
            _public = publik;
            _errorDescription = errorDescription;
            _preview = preview;
            _audio = audio;
            _audioDevice = audioDevice;
            _motionSettings = motionSettings;
        }

        public GrabberStatus(
            int id,
            IPEndPoint ip,
            string host,
            string alias,
            string grabber,
            eTransport transport,
            string publishingPoint,
            string On,
            string Off,
            bool alwaysOn,
            eGrabberState state,
            eGrabberMode mode,
            Guid guid,
            bool capture,
            bool publik,
            string errorDescription,
            Image preview,
            bool audio,
            string audioDevice,
            ushort motionSettings
            )
        {
            _id = id;
            _ip = ip;
            _host = host;
            _alias = alias;
            _grabber = grabber;
            _transport = transport;
            _publishingPoint = publishingPoint;
            _on = On;
            _off = Off;
            _alwaysOn = alwaysOn;
            _state = state;
            _mode = mode;
            _guid = guid;
            _capture = capture;
            _public = publik;
            _errorDescription = errorDescription;
            _preview = preview;
            _audio = audio;
            _audioDevice = audioDevice;

            // The packed value is decoded into the MotionSettings instance created by the field
            // initializer. For example, 0x0515 gives NotifyOnMotion true, sensitivity 10 and
            // interval 5.
            DeSerializeMotionSettings(motionSettings);
        }

        public GrabberStatus(
            int id,
            string owner,
            IPEndPoint ip,
            string host,
            string alias,
            string grabber,
            eTransport transport,
            string publishingPoint,
            string On,
            string Off,
            bool alwaysOn,
            eGrabberState state,
            eGrabberMode mode,
            Guid guid,
            bool capture,
            bool publik,
            string errorDescription,
            Image preview,
            bool audio,
            string audioDevice
            )
        {
            // This overload sets Owner but leaves the motion settings at a default MotionSettings.
            _id = id;
            _owner = owner;
            _ip = ip;
            _host = host;
            _alias = alias;
            _grabber = grabber;
            _transport = transport;
            _publishingPoint = publishingPoint;
            _on = On;
            _off = Off;
            _alwaysOn = alwaysOn;
            _state = state;
            _mode = mode;
            _guid = guid;
            _capture = capture;
            _public = publik;
            _errorDescription = errorDescription;
            _preview = preview;
            _audio = audio;
            _audioDevice = audioDevice;
        }

        public GrabberStatus(string xml)
        {
            // Parses the given XML text through FromXmlNode.
            FromXmlNode(xml);
        }

        /// <summary>
        /// Copies another status into this one, writing the fields directly, so the null and empty
        /// guards in the property setters are bypassed. LastUpdateTime, the Allow* flags and the
        /// last motion notification time are not copied.
        /// </summary>
        public void Update(GrabberStatus gs)
        {
            if (!gs.Equals(this))
            {
                _id = gs.ID;
                _owner = gs.Owner;
                _ip = gs.IP;
                _host = gs.Host;
                _alias = gs.Alias;
                _grabber = gs.Grabber;
                _transport = gs.Transport;
                _publishingPoint = gs.PublishingPoint;
                _on = gs.On;
                _off = gs.Off;
                _alwaysOn = gs.AlwaysOn;
                _state = gs.State;
                _mode = gs.Mode;
                _guid = gs.Guid;
                _capture = gs.Capture;
                _public = gs.Public;
                _errorDescription = gs.ErrorDescription;
                _preview = gs.Preview;
                _audio = gs.AudioOn;
                _audioDevice = gs.AudioDevice;
                // Round-trips through the packed ushort. Only NotifyOnMotion, sensitivity and
                // interval reach the existing MotionSettings object; its reference and its other
                // settings stay as they were.
                this.SerializedMotionSettings = gs.SerializedMotionSettings;
            }
        }

        /// <summary>
        /// Unlike Update, this copies LastUpdateTime. It shares the source's MotionSettings and
        /// Preview objects by reference instead of packing them.
        /// </summary>
        public GrabberStatus(GrabberStatus gs)
        {
            if (!gs.Equals(this))
            {
                _id = gs.ID;
                _owner = gs.Owner;
                _ip = gs.IP;
                _host = gs.Host;
                _alias = gs.Alias;
                _grabber = gs.Grabber;
                _transport = gs.Transport;
                _publishingPoint = gs.PublishingPoint;
                _on = gs.On;
                _off = gs.Off;
                _alwaysOn = gs.AlwaysOn;
                _state = gs.State;
                _mode = gs.Mode;
                _guid = gs.Guid;
                _capture = gs.Capture;
                _public = gs.Public;
                _errorDescription = gs.ErrorDescription;
                _preview = gs.Preview;
                _lastUpdateTime = gs.LastUpdateTime;
                _audio = gs.AudioOn;
                _audioDevice = gs.AudioDevice;
                this.MotionSettings = gs.MotionSettings;
            }
        }

        #endregion

        #region IBinSerialize members
        /// <summary>
        /// Byte count of the v1 layout written by Serialize. It is a fixed 38-byte header plus, for
        /// each of Owner, Alias and PublishingPoint, one length byte and its UTF-8 byte count. With
        /// all three empty the total is 41. Alias is measured through the property, so it counts
        /// the grabber name when the alias is empty.
        /// </summary>
        public int MinSerializedLength
        {
            get
            {
                return 4                   //  IP.Address
                    + 2                    //  IP.Port
                    + 16                   //  Guid
                    + 8                    //  LastUpdateTime
                    + 2                    //  MotionSettings
                    + 1                    //  State
                    + 1                    //  Mode
                    + 1                    //  Capture
                    + 1                    //  Public
                    + 1                    //  [Owner.Length]
                    + Encoding.UTF8.GetByteCount(Owner)    //  Owner
                    + 1                    //  [Alias.Length]
                    + Encoding.UTF8.GetByteCount(Alias)    //  Alias
                    + 1                    //  [PublishingPoint.Length]
                    + Encoding.UTF8.GetByteCount(PublishingPoint)  //  PublishingPoint
                    + 1                    //  Transport
                    ;
            }
        }

        /// <summary>
        /// Serializes object to array of bytes
        /// </summary>
        /// <returns>Serilized data</returns>
        public byte[] Serialize(eSerializationVersion version)
        {
            // The field order below must match MinSerializedLength and the reader of this format
            // exactly, or every later offset shifts.
            int len = this.MinSerializedLength;

            if (eSerializationVersion.v2 == version)
            {
                // v2 adds one AudioOn byte and four flag bytes.
                len += 5;
            }

            byte[] result = new byte[len];
            int offset = 0;

            //  IP
            Util.CopyArray(this._ip.Address.GetAddressBytes(), 0, result, offset, 4);
            // Four bytes are copied from the address, matching the four reserved for it in
            // MinSerializedLength.
            offset += 4;
            // The port is narrowed to short only to take two bytes. Ports above 32767 keep the
            // same bit pattern, and BitConverter writes them in machine byte order.
            Util.CopyArray(BitConverter.GetBytes((short)this._ip.Port), 0, result, offset, 2);
            offset += 2;

            //  Guid
            Util.CopyArray(this._guid.ToByteArray(), 0, result, offset, 16);
            offset += 16;

            //  Last update time
            Util.CopyArray(BitConverter.GetBytes(Util.DateTimeToUnixMilliseconds(_lastUpdateTime)), 0, result, offset, 8);
            offset += 8;

            //  MotionDetection settings
            Util.CopyArray(BitConverter.GetBytes(SerializeMotionSettings()), 0, result, offset, 2);
            offset += 2;

            //  State
            result[offset] = (byte)_state;
            offset += 1;

            //  Mode
            result[offset] = (byte)_mode;
            offset += 1;

            //  Capture
            result[offset] = this._capture ? (byte)1 : (byte)0;
            offset += 1;

            //  Public
            result[offset] = this._public ? (byte)1 : (byte)0;
            offset += 1;

            //  Owner.Length
            result[offset] = (byte)Encoding.UTF8.GetByteCount(this.Owner);
            offset += 1;

            //  Owner
            Util.CopyArray(Encoding.UTF8.GetBytes(this.Owner), 0, result, offset, Encoding.UTF8.GetByteCount(this.Owner));
            // The offset advances by the byte count, not the character count, because multi-byte
            // UTF-8 characters take more than one slot.
            offset += Encoding.UTF8.GetByteCount(this.Owner);

            //  Alias.Length
            result[offset] = (byte)Encoding.UTF8.GetByteCount(this.Alias);
            offset += 1;

            //  Alias
            Util.CopyArray(Encoding.UTF8.GetBytes(this.Alias), 0, result, offset, Encoding.UTF8.GetByteCount(this.Alias));
            offset += Encoding.UTF8.GetByteCount(this.Alias);

            //  PublishingPoint.Length
            result[offset] = (byte)Encoding.UTF8.GetByteCount(this.PublishingPoint);
            offset += 1;

            //  PublishingPoint
            Util.CopyArray(Encoding.UTF8.GetBytes(this.PublishingPoint), 0, result, offset, Encoding.UTF8.GetByteCount(this.PublishingPoint));
            offset += Encoding.UTF8.GetByteCount(this.PublishingPoint);

            //  Transport
            result[offset] = (byte)_transport;
            offset += 1;

            if (eSerializationVersion.v2 == version)
            {
                //  AudioOn
                result[offset] = (byte)(_audio ? 1 : 0);
                offset += 1;

                // Flags layout: bits 0-5 hold the permission and capture-on-motion masks, and bits
                // 8 and up hold CaptureLength.
                uint flags = 0;

                flags |= _allowPublicityModification ? PUBLICITY_MOD_MASK : 0;
                flags |= _allowCaptureActivation ? CAPTURE_ACTIVATION_MASK : 0;
                flags |= _allowStreamQualityAdjustment ? STREAM_QUALITY_ADJ_MASK : 0;
                flags |= _allowAudioActivation ? AUDIO_ACTIVATION_MASK : 0;
                flags |= _allowMotionDetectionActivation ? MOTION_DETECT_ACTIVATION_MASK : 0;

                flags |= _motionSettings.ActivateCaptureOnMotionDetection ? CAPTURE_ON_MOTION_MASK : 0;
                // CaptureLength is shifted left by 8 bits to sit above the mask bits. For example,
                // all five permissions allowed, capture-on-motion off and CaptureLength 30 give
                // 0x2F | 0x1E00 = 0x1E2F.
                flags |= (uint)(_motionSettings.CaptureLength << 8);

                Util.CopyArray(BitConverter.GetBytes(flags), 0, result, offset, 4);

                offset += 4;
            }

            return result;
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Does serialized object to Xml   (w/out Preview)
        /// </summary>
        /// <param name="doc">XML document</param>
        /// <param name="parent">Parent element</param>
        /// <returns>operation success status</returns>
        public bool ToXmlNode(XmlDocument doc, XmlNode parent)
        {
            // Writes the element with the preview as base64.
            return ToXmlNode(doc, parent, false);
        }

        /// <summary>
        /// Does serialized object to Xml (w/ Preview)
        /// </summary>
        /// <param name="doc">XML document</param>
        /// <param name="parent">Parent element</param>
        /// <param name="image2HexString">creates image (preview) in hex string, otherwise prev creates base64 string</param>
        /// <returns>operation success status</returns>
        public bool ToXmlNode(XmlDocument doc, XmlNode parent, bool image2HexString)
        {
            try
            {
                // The root is attached to the parent before its children are built. If a later
                // step throws, a partly filled grab_stat element stays in the document and the
                // method returns false.
                XmlElement root = doc.CreateElement("grab_stat");
                parent.AppendChild(root);

                XmlNode n = null;

                n = doc.CreateElement("id");
                n.InnerText = this.ID.ToString();
                root.AppendChild(n);

                XmlNode ipNode = doc.CreateElement("ip");
                root.AppendChild(ipNode);

                n = doc.CreateElement("addr");
                n.InnerText = this.IP.Address.ToString();
                ipNode.AppendChild(n);

                n = doc.CreateElement("port");
                n.InnerText = this.IP.Port.ToString();
                ipNode.AppendChild(n);

                n = doc.CreateElement("host");
                n.InnerText = this.Host;
                root.AppendChild(n);

                n = doc.CreateElement("alias");
                n.InnerText = this.Alias;
                root.AppendChild(n);

                n = doc.CreateElement("grab");
                n.InnerText = this.Grabber;
                root.AppendChild(n);

                n = doc.CreateElement("enc_prof");
                // The enc_prof element holds the packed motion-settings ushort as a decimal
                // number, not an encoder profile.
                n.InnerText = this.SerializeMotionSettings().ToString();
                root.AppendChild(n);

                n = doc.CreateElement("pub_pt");
                n.InnerText = this.PublishingPoint;
                root.AppendChild(n);

                n = doc.CreateElement("on");
                n.InnerText = this.On;
                root.AppendChild(n);

                n = doc.CreateElement("off");
                n.InnerText = this.Off;
                root.AppendChild(n);

                n = doc.CreateElement("always_on");
                n.InnerText = this.AlwaysOn.ToString();
                root.AppendChild(n);

                n = doc.CreateElement("state");
                // State, mode and transport are written as their numeric byte values, not their
                // enum names.
                n.InnerText = ((byte)this.State).ToString();
                root.AppendChild(n);

                n = doc.CreateElement("grab_mode");
                n.InnerText = ((byte)this.Mode).ToString();
                root.AppendChild(n);

                n = doc.CreateElement("guid");
                // The GUID is upper-cased here, matching ToString.
                n.InnerText = this.Guid.ToString().ToUpper();
                root.AppendChild(n);

                n = doc.CreateElement("capture");
                n.InnerText = this.Capture.ToString();
                root.AppendChild(n);

                n = doc.CreateElement("public");
                n.InnerText = this.Public.ToString();
                root.AppendChild(n);

                n = doc.CreateElement("descr");
                n.InnerText = this.ErrorDescription;
                root.AppendChild(n);

                n = doc.CreateElement("owner");
                n.InnerText = this.Owner;
                root.AppendChild(n);

                n = doc.CreateElement("last_update");
                // Unix milliseconds, the same encoding Serialize uses for this field.
                n.InnerText = Util.DateTimeToUnixMilliseconds(this.LastUpdateTime).ToString();
                root.AppendChild(n);

                n = doc.CreateElement("media_transport");
                n.InnerText = ((byte)this.Transport).ToString();
                root.AppendChild(n);

                n = doc.CreateElement("preview");
                // Both branches encode the same bytes from Util.Image2ByteArray; only the text
                // form differs, hex or base64.
                n.InnerText = image2HexString ? Util.ByteArray2HexString(Util.Image2ByteArray(this.Preview)) : Convert.ToBase64String(Util.Image2ByteArray(this.Preview));
                root.AppendChild(n);

                n = doc.CreateElement("allow_capture_activation");
                n.InnerText = this.AllowCaptureActivation.ToString();
                root.AppendChild(n);

                n = doc.CreateElement("allow_publicity_modification");
                n.InnerText = this.AllowPublicityModification.ToString();
                root.AppendChild(n);

                n = doc.CreateElement("allow_quality_adjustment");
                n.InnerText = this.AllowStreamQualityAdjustment.ToString();
                root.AppendChild(n);

                n = doc.CreateElement("allow_audio_activationt");
                n.InnerText = this.AllowAudioActivation.ToString();
                root.AppendChild(n);

                n = doc.CreateElement("audio_on");
                n.InnerText = this.AudioOn.ToString();
                root.AppendChild(n);

                n = doc.CreateElement("audio_device");
                n.InnerText = this.AudioDevice;
                root.AppendChild(n);

                n = doc.CreateElement("allow_motion_detection_activation");
                n.InnerText = this.AllowMotionDetectionActivation.ToString();
                root.AppendChild(n);

                // MotionSettings appends its own child element under grab_stat.
                this.MotionSettings.ToXmlNode(doc, root);

                return true;
            }
            catch (Exception ex)
            {
                // Failures are logged and reported only through the false return value.
                Logger.WriteLog(ex.Message);
                Logger.WriteLog(ex.StackTrace);
                return false;
            }
        }
        #endregion

        #region private methods
        /// <summary>
        /// Packs the motion settings into 16 bits: bit 0 is NotifyOnMotion, the sensitivity starts
        /// at bit 1, and MinMotionDetectionInterval starts at bit 8. For example, true, 10 and 5
        /// give 1 | 20 | 1280 = 1301.
        /// </summary>
        protected ushort SerializeMotionSettings()
        {
            ushort res = 0;

            res = (ushort)(this._motionSettings.NotifyOnMotion ? 1 : 0);
            res |= (ushort)(this._motionSettings.MotionDetectionSensitivity << 1);
            res |= (ushort)(this._motionSettings.MinMotionDetectionInterval << 8);

            return res;
        }

        /// <summary>
        /// Inverse of SerializeMotionSettings. The values round-trip only when the sensitivity fits
        /// in 7 bits (0–127) and the interval in 8 bits (0–255), because the masks below read
        /// exactly those bits.
        /// </summary>
        protected void DeSerializeMotionSettings(ushort data)
        {
            this._motionSettings.NotifyOnMotion = ((data & 0x0001) == 0) ? false : true;
            this._motionSettings.MotionDetectionSensitivity = (data & 0x000000FF) >> 1;
            this._motionSettings.MinMotionDetectionInterval = (data & 0x0000FF00) >> 8;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Owner of this capture device
        /// </summary>
        public string Owner
        {
            get
            {
                return _owner;
            }
            set
            {
                // A null owner is ignored, so Owner keeps its previous value, which starts empty.
                if (null != value)
                {
                    this._owner = value;
                }
            }
        }

        /// <summary>
        /// Host name
        /// </summary>
        public string Host
        {
            get { return _host; }
            set
            {
                // Null and empty host names are ignored.
                if ((null != value) && (!value.Equals("")))
                {
                    _host = value;
                }
            }
        }

        /// <summary>
        /// IP address of main agent
        /// </summary>
        public IPEndPoint IP
        {
            get { return _ip; }
            set
            {
                // A null endpoint is ignored, so Serialize and ToXmlNode can always read the
                // address and port.
                if (null != value)
                {
                    _ip = value;
                }
            }
        }

        /// <summary>
        /// Alias
        /// </summary>
        public string Alias
        {
            get
            {
                // When no alias has been set, the grabber name stands in. Both the byte layout and
                // the XML output use this fallback.
                return _alias.Length > 0 ? _alias : _grabber;
            }
            set
            {
                // An empty alias can never be stored through this setter. Only the constructors
                // and Update can set _alias to an empty value.
                if ((null != value) && (!value.Equals("")))
                {
                    _alias = value;
                }
            }
        }

        public string Off
        {
            get
            {
                return _off;
            }
            set
            {
                this._off = value;
            }
        }

        public string On
        {
            get
            {
                return this._on;
            }
            set
            {
                this._on = value;
            }
        }

        public bool AlwaysOn
        {
            get
            {
                return this._alwaysOn;
            }
            set
            {
                this._alwaysOn = value;
            }
        }

        /// <summary>
        /// true - when publish associated grabber device
        /// </summary>
        public bool Capture
        {
            get
            {
                return _capture;
            }
            set
            {
                _capture = value;
            }
        }

        /// <summary>
        /// true - public access mode, false - private
        /// </summary>
        public bool Public
        {
            get
            {
                return _public;
            }
            set
            {
                _public = value;
            }
        }

        /// <summary>
        /// capture device state
        /// </summary>
        public eGrabberState State
        {
            get
            {
                return _state;
            }
            set
            {
                _state = value;
            }
        }

        /// <summary>
        /// capture device operation mode
        /// </summary>
        public eGrabberMode Mode
        {
            get
            {
                return _mode;
            }
            set
            {
                _mode = value;
            }
        }

        /// <summary>
        /// Publishing point name
        /// </summary>
        public string PublishingPoint
        {
            get
            {
                return _publishingPoint;
            }
            set
            {
                _publishingPoint = value;
            }
        }

        /// <summary>
        /// TV/Radio tuner alias
        /// </summary>
        public string Grabber
        {
            get
            {
                return _grabber;
            }
            set
            {
                _grabber = value;
            }
        }

        /// <summary>
        /// Last update time
        /// </summary>
        public DateTime LastUpdateTime
        {
            get
            {
                return _lastUpdateTime;
            }
            set
            {
                _lastUpdateTime = value;
            }
        }

        /// <summary>
        /// unuq ID of capture device
        /// </summary>
        public Guid Guid
        {
            // Read-only: it is set only by the constructors, Update and XML parsing.
            get
            {
                return _guid;
            }
        }

        /// <summary>
        /// Media transport
        /// </summary>
        public eTransport Transport
        {
            get
            {
                return _transport;
            }
            set
            {
                _transport = value;
            }
        }

        /// <summary>
        /// error description ("" if OK)
        /// </summary>
        public string ErrorDescription
        {
            // Read-only in the same way as Guid.
            get
            {
                return _errorDescription;
            }
        }

        /// <summary>
        /// gets and sets the current grabbed image
        /// </summary>
        public Image Preview
        {
            get
            {
                return _preview;
            }
            set
            {
                _preview = value;
            }
        }

        public bool AudioOn
        {
            get { return _audio; }
            set { _audio = value; }
        }

        /// <summary>
        /// gets and sets audio device name
        /// </summary>
        public string AudioDevice
        {
            get
            {
                return _audioDevice;
            }
            set
            {
                // A null device name is ignored, so AudioDevice keeps its previous value, which
                // starts as "Default".
                if (null == value)
                {
                    return;
                }
                
                _audioDevice = value;
            }
        }

        public bool AllowPublicityModification
        {
            get { return _allowPublicityModification; }
            set { _allowPublicityModification = value; }
        }

        public bool AllowCaptureActivation
        {
            get { return _allowCaptureActivation; }
            set { _allowCaptureActivation = value; }
        }

        public bool AllowStreamQualityAdjustment
        {
            get { return _allowStreamQualityAdjustment; }
            set { _allowStreamQualityAdjustment = value; }
        }

        public bool AllowAudioActivation
        {
            get { return _allowAudioActivation; }
            set { _allowAudioActivation = value; }
        }

        public bool AllowMotionDetectionActivation
        {
            get { return _allowMotionDetectionActivation; }
            set { _allowMotionDetectionActivation = value; }
        }

        /// <summary>
        /// gets and sets MotionSettings object
        /// </summary>
        public MotionSettings MotionSettings
        {
            get { return _motionSettings; }
            set
            {
                // A null value is ignored, so _motionSettings keeps an object to pack and
                // serialize.
                if (null != value)
                {
                    _motionSettings = value;
                }
            }
        }

        /// <summary>
        /// Exposes the 16-bit packed form. The setter writes into the current MotionSettings object
        /// rather than replacing it.
        /// </summary>
        public ushort SerializedMotionSettings
        {
            get 
            {
                return this.SerializeMotionSettings(); 
            }
            set 
            {
                this.DeSerializeMotionSettings(value);
            }
        }

        /// <summary>
        /// stores last notification time about motion detection
        /// </summary>
        public DateTime LastMotionDetectionNotificationTime
        {
            get { return this._lastMotionDetectionTime; }
            set { this._lastMotionDetectionTime = value; }
        }

        #endregion

        #region BindingProperties
        public int ID
        {
            get { return this._id; }
            set { this._id = value; }
        }
        #endregion

        #region public:     methods
        public override string ToString()
        {
            // Formats owner, endpoint, alias, state text and upper-cased GUID, separated by
            // colons.
            return string.Format("GrabberStatus - {0}:{1}:{2}:{3}:{4}",
                this.Owner,
                this.IP,
                this.Alias,
                SystemDefinitions.GrabberStateToString(State),
                Guid.ToString().ToUpper()
                );
        }
        #endregion

        #region Members
        private int _id = 0;
        private string _owner = "";
        /// <summary>
        /// The wildcard endpoint on port 0 gives the serializers an address even before one is
        /// assigned.
        /// </summary>
        private IPEndPoint _ip = new IPEndPoint(IPAddress.Any, 0);
        private string _host = "";
        private string _alias = "";
        private string _grabber = "";
        private string _publishingPoint = "";

        private eGrabberState _state = eGrabberState.idle;
        private eGrabberMode _mode = eGrabberMode.web;
        private Guid _guid = Guid.Empty;

        private bool _capture = false;
        private bool _public = false;

        private string _errorDescription = "";

        /// <summary>
        /// Set to construction time. Update does not change it, but the copy constructor does.
        /// </summary>
        private DateTime _lastUpdateTime = DateTime.Now;

        private eTransport _transport = eTransport.tcp;

        private Image _preview = null;

        private bool _audio = true;
        private string _audioDevice = "Default";

        private MotionSettings _motionSettings = new MotionSettings();

        /// <summary>
        /// Each permission flag has its own bit in the v2 flags word. Bit 0x10 is taken by
        /// CAPTURE_ON_MOTION_MASK below.
        /// </summary>
        private const uint PUBLICITY_MOD_MASK = 0x00000001;
        private bool _allowPublicityModification = true;

        private const uint CAPTURE_ACTIVATION_MASK = 0x00000002;
        private bool _allowCaptureActivation = true;

        private const uint STREAM_QUALITY_ADJ_MASK = 0x00000004;
        private bool _allowStreamQualityAdjustment = true;

        private const uint AUDIO_ACTIVATION_MASK = 0x00000008;
        private bool _allowAudioActivation = true;

        private const uint MOTION_DETECT_ACTIVATION_MASK = 0x00000020;
        private bool _allowMotionDetectionActivation = true;

        private string _on = "";
        private string _off = "";
        private bool _alwaysOn = true;
        
        private const uint CAPTURE_ON_MOTION_MASK = 0x00000010;
        private const uint CAPTURE_LENGTH_MASK = 0x0000FF00;
        /// <summary>
        /// Starts one day before construction.
        /// </summary>
        private DateTime _lastMotionDetectionTime = DateTime.Now.Subtract(TimeSpan.FromDays(1));
        #endregion
    }
}

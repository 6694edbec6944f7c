using System;
using System.Text;
using System.Net;

using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
    /// <summary>
    /// Sent by the mobile client in order to request datacenter for access to selected grabbers.
    /// </summary>    
    public partial class MobileGrabberActivationReq : NetMessage
    {
        #region members
        /// <summary>
        /// The body is 25 bytes: 4 address, 2 port, 1 mode, 1 capture flag, 1 public flag and 16
        /// Guid bytes.
        /// </summary>
        private const int MIN_DATA_LENGTH = 4 + 2 + 1 + 1 + 1 + 16; //IP + Port + Mode + Capture + Public + Guid
        private IPEndPoint _originatorIP = null;
        private eMode _mode = eMode.public_access;
        private bool _capture = false;
        private bool _public = false;
        private Guid _grabber = Guid.Empty;
        #endregion

        #region constructors
        /// <summary>
        /// Sent by the mobile client in order to request datacenter for access to selected grabbers.
        /// </summary>    
        /// <param name="originatorType">Identifies originator's type.</param>
        /// <param name="originatorIP">IP:Port address of the grabber to be activated.</param>
        /// <param name="grabber">Grabber's guid.</param>
        public MobileGrabberActivationReq(eOriginatorType originatorType, IPEndPoint originatorIP, Guid grabber)
            : base(NetMessage.ID_MOBILE_GRABBER_ACTIVATION_REQ, originatorType)
        {
            _originatorIP = originatorIP;
            _grabber = grabber;
            // This constructor always asks for Playback mode and leaves both capture and public
            // false.
            _mode = eMode.playback;
        }
        /// <summary>
        /// Sent by the mobile client in order to request datacenter for access to selected grabbers.
        /// </summary>    
        /// <param name="originatorType">Identifies originator's type.</param>
        /// <param name="originatorIP">IP:Port address of the grabber to be activated.</param>
        /// <param name="grabber">Grabber's guid.</param>
        /// <param name="capture">Whether client wants to capture the stream.</param>
        /// <param name="publik">Whether the stream is public.</param>
        public MobileGrabberActivationReq(eOriginatorType originatorType, IPEndPoint originatorIP, Guid grabber, bool capture, bool publik)
            : base(NetMessage.ID_MOBILE_GRABBER_ACTIVATION_REQ, originatorType)
        {
            _originatorIP = originatorIP;
            _grabber = grabber;
            // This constructor always asks for Public mode together with the given capture and
            // public flags.
            _mode = eMode.public_access;
            _capture = capture;
            _public = publik;
        }
        /// <summary>
        /// Sent by the mobile client in order to request datacenter for access to selected grabbers.
        /// </summary>
        /// <param name="msg">The buffer message.</param>
        public MobileGrabberActivationReq(byte[] msg)
        {
            this.DeSerialize(eSerializationVersion.v1, msg);
        }
        #endregion

        #region methods
        /// <summary>
        /// DeSerializing the buffer message.
        /// </summary>
        /// <param name="version">The version of the serialization implementation.</param>
        /// <param name="msg">The buffer message.</param>
        /// <returns>Returns the index of the buffer message from which parsing should continue, -1 if the deserialization failed.</returns>
        protected override int DeSerialize(eSerializationVersion version, byte[] msg)
        {
            int offset = base.DeSerialize(version, msg);
            try
            {
                if (offset > 0 && msg.Length - offset >= MIN_DATA_LENGTH)
                {
                    UInt32 ip = BitConverter.ToUInt32(msg, offset);
                    offset += 4;
                    _originatorIP = new IPEndPoint(new IPAddress(ip), BitConverter.ToUInt16(msg, offset));
                    offset += 2;
                    _mode = (eMode)msg[offset];
                    offset++;
                    _capture = (msg[offset] != 0);
                    offset++;
                    _public = (msg[offset] != 0);
                    offset++;
                    byte[] guid = new byte[16];
                    Util.CopyArray(msg, offset, guid, 0, 16);
                    _grabber = new Guid(guid);
                    offset += 16;
                    _isValid = true;
                    return offset;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("### " + ex.Message);
            }
            return -1;
        }
        /// <summary>
        /// Serialize the message.
        /// </summary>
        /// <param name="version">The version of the serialization implementation.</param>
        /// <returns>Returns null if serialization failed.</returns>
        public override byte[] Serialize(eSerializationVersion version)
        {
            byte[] header = base.Serialize(version);

            byte[] msg = new byte[header.Length + MIN_DATA_LENGTH];
            int offset = 0;
            Util.CopyArray(header, 0, msg, offset, header.Length);
            offset += header.Length;
            // Only four address bytes are copied, so the endpoint must be IPv4.
            Util.CopyArray(_originatorIP.Address.GetAddressBytes(), 0, msg, offset, 4);
            offset += 4;
            // The port is written as two host-order bytes.
            Util.CopyArray(BitConverter.GetBytes((Int16)_originatorIP.Port), 0, msg, offset, 2);
            offset += 2;
            // The mode is one byte, so eMode values must fit in 0..255.
            msg[offset] = (byte)_mode;
            offset++;
            // Booleans are written as a single byte, 1 for true and 0 for false.
            msg[offset] = (_capture ? (byte)1 : (byte)0);
            offset++;
            msg[offset] = (_public ? (byte)1 : (byte)0);
            offset++;
            // The Guid is written in ToByteArray order, sixteen bytes.
            Util.CopyArray(_grabber.ToByteArray(), 0, msg, offset, 16);
            offset += 16;
            return msg;
        }
        #endregion

        #region properties
        /// <summary>
        /// IP:Port address of the grabber to be activated.
        /// </summary>
        public IPEndPoint OriginatorIP
        {
            get { return _originatorIP; }
        }

        /// <summary>
        /// Whether client wants to capture the stream
        /// </summary>
        public bool Capture
        {
            get { return _capture; }
        }
        /// <summary>
        /// Whether the stream is public
        /// </summary>
        public bool Public
        {
            get { return _public; }
        }
        public eMode Mode
        {
            get { return _mode; }
        }
        /// <summary>
        /// Grabber's guid.
        /// </summary>
        public Guid Grabber
        {
            get { return _grabber; }
        }
        #endregion

        #region ToString
        /// <summary>
        /// toString.
        /// </summary>
        /// <returns>A string.</returns>
        public override string ToString()
        {
            // The guid is printed in upper case so that log lines compare consistently.
            return string.Format("MobileGrabberActivationReq:{0}; guid: {1}, mode: {2}", 
                base.ToString(), _grabber.ToString().ToUpper(), _mode);
        }
        #endregion
    }
}

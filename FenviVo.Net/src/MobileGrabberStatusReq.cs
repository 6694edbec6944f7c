using System;
using System.Net;

using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
    /// <summary>
    /// Sent by the mobile client in order to request datacenter for the grabbers' stati (GrabberStatus).
    /// </summary>    
    public class MobileGrabberStatusReq : NetMessage
    {
        #region members
        /// <summary>
        /// The body is six bytes: a four-byte IPv4 address and a two-byte port.
        /// </summary>
        private const int MIN_DATA_LENGTH = 4 + 2; //IP + Port
        private IPEndPoint _originatorIP = null;
        #endregion

        #region constructors
        /// <summary>
        /// Sent by the mobile client in order to request datacenter for the grabbers' stati (GrabberStatus).
        /// </summary>    
        /// <param name="originatorType">The type of the originator.</param>
        /// <param name="originatorIP">The originator IP.</param>
        public MobileGrabberStatusReq(eOriginatorType originatorType, IPEndPoint originatorIP)
            : base(NetMessage.ID_MOBILE_GRABBER_STATUS_REQ, originatorType)
        {
            _originatorIP = originatorIP;
        }
        /// <summary>
        /// Sent by the mobile client in order to request datacenter for the grabbers' stati (GrabberStatus).
        /// </summary>
        /// <param name="msg">The buffer message.</param>
        public MobileGrabberStatusReq(byte[] msg)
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
                // At least six bytes must follow the header; otherwise the result is -1 and the
                // message stays invalid.
                if (offset > 0 && msg.Length - offset >= MIN_DATA_LENGTH)
                {
                    // The address bytes are read in host order, which mirrors how Serialize writes
                    // GetAddressBytes.
                    UInt32 ip = BitConverter.ToUInt32(msg, offset);
                    offset += 4;
                    // The port is read as unsigned, so values up to 65535 come back correctly.
                    _originatorIP = new IPEndPoint(new IPAddress(ip), BitConverter.ToUInt16(msg, offset));
                    offset += 2;
                    _isValid = true;
                    return offset;
                }
            }
            catch (Exception ex)
            {
                // A read that fails is logged and returns -1.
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
            // Exactly four address bytes are copied, so the endpoint must be IPv4 and not null.
            Util.CopyArray(_originatorIP.Address.GetAddressBytes(), 0, msg, offset, 4);
            offset += 4;
            // The signed cast writes the same two bytes as the unsigned port.
            Util.CopyArray(BitConverter.GetBytes((Int16)_originatorIP.Port), 0, msg, offset, 2);
            offset += 2;

            return msg;
        }
        #endregion

        #region properties
        /// <summary>
        /// Ip socket.
        /// </summary>
        public IPEndPoint OriginatorIP
        {
            get { return _originatorIP; }
        }
        #endregion

        #region ToString
        /// <summary>
        /// toString.
        /// </summary>
        /// <returns>A string.</returns>
        public override string ToString()
        {
            // The endpoint is not part of the log text.
            return string.Format("MobileGrabberStatusReq:{0}", base.ToString());
        }
        #endregion
    }
}

using System;
using System.Net;

using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
    /// <summary>
    /// Request message that is sent by the mobile client in order to obtain information about the captured files.
    /// </summary>    
    public class MobileCapturedFilesInfoReq : NetMessage
    {
        #region members
        /// <summary>
        /// The body is a fixed six bytes: an IPv4 address followed by a two-byte port.
        /// </summary>
        private const int MIN_DATA_LENGTH = 4 + 2; //IP + Port
        private IPEndPoint _originatorIP = null;
        #endregion

        #region constructors
        /// <summary>
        /// Request message that is sent by the mobile client.
        /// </summary>    
        /// <param name="originatorType">The type of the originator.</param>
        /// <param name="originatorIP">The originator IP.</param>
        public MobileCapturedFilesInfoReq(eOriginatorType originatorType, IPEndPoint originatorIP)
            : base(NetMessage.ID_MOBILE_CAPTURED_FILES_INFO_REQ, originatorType)
        {
            _originatorIP = originatorIP;
        }
        /// <summary>
        /// Request message that is sent by the mobile client in order to obtain information about the captured files.
        /// </summary>
        /// <param name="msg">The buffer message.</param>
        public MobileCapturedFilesInfoReq(byte[] msg)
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
                // The body must hold at least six bytes; any extra bytes after them are left for
                // the caller through the returned offset.
                if (offset > 0 && msg.Length - offset >= MIN_DATA_LENGTH)
                {
                    // The four address bytes are read with BitConverter, so on a little-endian
                    // host they come back in the same order GetAddressBytes wrote them.
                    UInt32 ip = BitConverter.ToUInt32(msg, offset);
                    offset += 4;
                    // The port is read as unsigned, so ports above 32767 come back correctly even
                    // though they are written through a signed cast.
                    _originatorIP = new IPEndPoint(new IPAddress(ip), BitConverter.ToUInt16(msg, offset));
                    offset += 2;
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
            // Exactly four address bytes are copied, so the endpoint must be IPv4; an IPv6 address
            // would be cut short. A null endpoint throws here.
            Util.CopyArray(_originatorIP.Address.GetAddressBytes(), 0, msg, offset, 4);
            offset += 4;
            // The port is written in host byte order, two bytes, through a cast to Int16 that
            // keeps the bit pattern.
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
            // The endpoint is not included in the log text.
            return string.Format("MobileCapturedFilesInfoReq:{0}", base.ToString());
        }
        #endregion
    }
}

using System;
using System.Net;

using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
    /// <summary>
    /// Message that serves as response from the server to the mobile application's MobileExternalIPReq message.
    /// </summary>    
    public class MobileExternalIPResp : NetMessage
    {
        #region members
        /// <summary>
        /// The body is six bytes: a four-byte IPv4 address and a two-byte port.
        /// </summary>
        private const int MIN_DATA_LENGTH = 4 + 2; //IP + Port
        private IPEndPoint _ip = null;
        #endregion

        #region constructors
        /// <summary>
        /// Message that serves as response from the server to the mobile application's MobileExternalIPReq message.
        /// </summary>    
        /// <param name="originatorType">Identifies originator's type.</param>
        /// <param name="ip">External ip address of the mobile client.</param>
        public MobileExternalIPResp(eOriginatorType originatorType, IPEndPoint ip)
            : base(NetMessage.ID_MOBILE_EXTERNAL_IP_RESP, originatorType)
        {
            _ip = ip;
        }
        /// <summary>
        /// Message that serves as response from the server to the mobile application's MobileExternalIPReq message.
        /// </summary>
        /// <param name="msg">The buffer message.</param>
        public MobileExternalIPResp(byte[] msg)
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
                // The body needs at least the six address and port bytes; a shorter buffer returns
                // -1.
                if (offset > 0 && msg.Length - offset >= MIN_DATA_LENGTH)
                {
                    // The four address bytes are read as a host-order UInt32 and passed to
                    // IPAddress, which gives the same byte order Serialize wrote.
                    UInt32 ip = BitConverter.ToUInt32(msg, offset);
                    offset += 4;
                    // The port is read as unsigned sixteen bits, which covers the whole port
                    // range.
                    _ip = new IPEndPoint(new IPAddress(ip), BitConverter.ToUInt16(msg, offset));
                    offset += 2;
                    _isValid = true;
                    return offset;
                }
            }
            catch (Exception ex)
            {
                // An exception while parsing is only logged, and the method returns -1.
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
            // The endpoint must be IPv4 and not null, since exactly four address bytes are copied.
            Util.CopyArray(_ip.Address.GetAddressBytes(), 0, msg, offset, 4);
            offset += 4;
            // The port goes through a signed cast, but the two bytes written are the same bit
            // pattern.
            Util.CopyArray(BitConverter.GetBytes((Int16)_ip.Port), 0, msg, offset, 2);
            offset += 2;

            return msg;
        }
        #endregion

        #region properties
        /// <summary>
        /// External ip address of the mobile client.
        /// </summary>
        public IPEndPoint ip
        {
            get { return _ip; }
        }
        #endregion

        #region ToString
        /// <summary>
        /// toString.
        /// </summary>
        /// <returns>A string.</returns>
        public override string ToString()
        {
            // The external endpoint is included in the log line.
            return string.Format("MobileExternalIPResp:{0}; ip: {1}", base.ToString(), _ip);
        }
        #endregion
    }
}

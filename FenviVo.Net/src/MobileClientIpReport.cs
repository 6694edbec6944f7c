using System;
using System.Net;

using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
    /// <summary>
    /// Informs the datacenter about the external ip of a remote mobile client.
    /// </summary>    
    public class MobileClientIpReport : NetMessage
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
        /// Informs the datacenter about the external ip of a remote mobile client.
        /// </summary>    
        /// <param name="originatorType">Identifies originator's type.</param>
        /// <param name="ip">IP address of the remote mobile client.</param>
        public MobileClientIpReport(eOriginatorType originatorType, IPEndPoint ip)
            : base(NetMessage.ID_MOBILE_CLIENT_IP_REPORT, originatorType)
        {
            _ip = ip;
        }
        /// <summary>
        /// Informs the datacenter about the external ip of a remote mobile client.
        /// </summary>
        /// <param name="msg">The buffer message.</param>
        public MobileClientIpReport(byte[] msg)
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
                // At least six body bytes must follow the header; anything less returns -1 and
                // leaves the message invalid.
                if (offset > 0 && msg.Length - offset >= MIN_DATA_LENGTH)
                {
                    // The address bytes are read in host order, which mirrors how Serialize writes
                    // them with GetAddressBytes.
                    UInt32 ip = BitConverter.ToUInt32(msg, offset);
                    offset += 4;
                    // Reading the port as unsigned recovers ports above 32767 that were written
                    // through the Int16 cast.
                    _ip = new IPEndPoint(new IPAddress(ip), BitConverter.ToUInt16(msg, offset));
                    offset += 2;
                    _isValid = true;
                    return offset;
                }
            }
            catch (Exception ex)
            {
                // A read that fails is logged to the console, and the message stays invalid.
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
            // Exactly four address bytes are copied, so an IPv6 endpoint would be cut short. A
            // null _ip throws.
            Util.CopyArray(_ip.Address.GetAddressBytes(), 0, msg, offset, 4);
            offset += 4;
            // The Int16 cast keeps the low sixteen bits, which is the whole port range 0..65535.
            Util.CopyArray(BitConverter.GetBytes((Int16)_ip.Port), 0, msg, offset, 2);
            offset += 2;

            return msg;
        }
        #endregion

        #region properties
        /// <summary>
        /// IP address of the remote mobile client.
        /// </summary>
        public IPEndPoint IP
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
            // The reported endpoint is included in the log line.
            return string.Format("MobileClientIpReport:{0}; ip: {1}", base.ToString(), _ip);
        }
        #endregion
    }
}

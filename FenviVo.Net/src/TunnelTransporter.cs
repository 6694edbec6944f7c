/*
 * Wraps an already-serialized message so it can be forwarded to a destination endpoint. The wire
 * form is the NetMessage header, then 4 address bytes, then a 2-byte port, then the inner message
 * bytes unchanged to the end. Serialize writes these parts in that order and DeSerialize reads
 * them back in the same order. Unlike the XML-based messages, this one has no XML body. The
 * wrapped bytes are kept as a private copy on construction and are not interpreted except to name
 * their ID in ToString.
 */
using System;
using System.Text;
using System.Net;

using FenviVo.Generic;
using FenviVo.Common;

namespace FenviVo.Net
{
    /// <summary>
    /// Class used for sending tunnelled messages.
    /// </summary>
    public class TunnelTransporter : NetMessage
    {
        #region Private members
        private IPEndPoint _destinationIP = null;
        private byte[] _transportedMessage = null;
        #endregion


        #region Construction

        /// <summary>
        /// The base receives the tunnel transporter ID. The destination endpoint is stored as
        /// given.
        /// </summary>
        public TunnelTransporter(eOriginatorType originatorType, IPEndPoint destinationIP, byte[] transportedMessage) : 
            base(NetMessage.ID_TUNNEL_TRANSPORTER, originatorType)
        {
            _destinationIP = destinationIP;

            // The payload is copied, so later changes to the caller's array do not alter this
            // message.
            _transportedMessage = new byte[transportedMessage.Length];
            Util.CopyArray(transportedMessage, 0, _transportedMessage, 0, _transportedMessage.Length);
        }

        public TunnelTransporter(byte[] msg)
        {
            // Parses as format v1. _isValid is set only when address, port and payload are all
            // present.
            DeSerialize(eSerializationVersion.v1, msg);
        }


        protected override int DeSerialize(eSerializationVersion version, byte[] msg)
        {
            int offset = base.DeSerialize(version, msg);
            // More than 6 bytes must follow the header: 4 for the address, 2 for the port, and at
            // least 1 of payload. For example, a header ending at 12 in a 19-byte message leaves 7
            // bytes and passes, while 18 bytes would be rejected.
            if (offset > 0 && msg.Length - offset > 6)
            {
                uint ip = Util.ByteArray2Uinteger(msg, offset);
                offset += 4;
                // BitConverter uses the machine's byte order, the same order BitConverter.GetBytes
                // uses in Serialize.
                ushort port = BitConverter.ToUInt16(msg, offset);
                offset += 2;

                _destinationIP = new IPEndPoint(ip, port);

                // Everything after the port is taken as the inner message, so the payload length
                // is never written explicitly.
                _transportedMessage = new byte[msg.Length - offset];
                Util.CopyArray(msg, offset, _transportedMessage, 0, _transportedMessage.Length);
                offset += _transportedMessage.Length;

                _isValid = true;
                // Here the returned offset is the end of the message, equal to msg.Length, rather
                // than the start of a body.
                return offset;
            }
            return -1;
        }

        public override byte[] Serialize(eSerializationVersion version)
        {
            byte[] baseArray = base.Serialize(version);

            // For example, a 12-byte header and a 100-byte payload give 12 + 4 + 2 + 100 = 118
            // bytes. The 4 matches the length of an IPv4 address from GetAddressBytes.
            byte[] result = new byte[baseArray.Length + 4 + 2 + _transportedMessage.Length];
            int pos = 0;
            byte[] array = null;

            Util.CopyArray(baseArray, 0, result, pos, baseArray.Length);
            pos += baseArray.Length;

            // GetAddressBytes returns the address in network byte order. DeSerialize reads the
            // same 4 bytes back with Util.ByteArray2Uinteger.
            array = _destinationIP.Address.GetAddressBytes();
            Util.CopyArray(array, 0, result, pos, array.Length);
            pos += array.Length;

            // The port is narrowed to ushort so it fills exactly the 2 bytes the layout reserves.
            array = BitConverter.GetBytes((ushort)_destinationIP.Port);
            Util.CopyArray(array, 0, result, pos, array.Length);
            pos += array.Length;

            array = _transportedMessage;
            Util.CopyArray(array, 0, result, pos, array.Length);
            pos += array.Length;

            return result;
        }

        #endregion


        #region Public methods

        public byte[] TransportedMessage
        {
            get { return _transportedMessage; }
        }

        public IPEndPoint DestinationIP
        {
            get { return _destinationIP; }
        }


        public override string ToString()
        {
            // Shows what ExtractID reports for the wrapped bytes instead of printing the bytes
            // themselves.
            return string.Format("TunnelTransporter:{0}:destination={1}:transported_msg={2}", base.ToString(),
                _destinationIP, ExtractID(_transportedMessage));
        }
        #endregion
    }
}

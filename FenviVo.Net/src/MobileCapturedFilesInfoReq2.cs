using System;
using System.Net;

using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
    /// <summary>
    /// Request message that is sent by the mobile client in order to obtain information about the captured files of a grabber.
    /// </summary>    
    public partial class MobileCapturedFilesInfoReq2 : NetMessage
    {
        #region members
        /// <summary>
        /// The body is 22 bytes: a four-byte IPv4 address, a two-byte port and a sixteen-byte Guid.
        /// </summary>
        private const int MIN_DATA_LENGTH = 4 + 2 + 16; //IP + Port + Guid
        private IPEndPoint _originatorIP = null;
        private Guid _guid = Guid.Empty;
        #endregion

        #region constructors
        /// <summary>
        /// Request message that is sent by the mobile client.
        /// </summary>    
        /// <param name="originatorType">The type of the originator.</param>
        /// <param name="originatorIP">The originator IP.</param>
        /// <param name="guid">The guid.</param>
        public MobileCapturedFilesInfoReq2(eOriginatorType originatorType, IPEndPoint originatorIP, Guid guid)
            : base(NetMessage.ID_MOBILE_CAPTURED_FILES_INFO_REQ2, originatorType)
        {
            _originatorIP = originatorIP;
            _guid = guid;
        }
        /// <summary>
        /// Request message that is sent by the mobile client in order to obtain information about the captured files.
        /// </summary>
        /// <param name="msg">The buffer message.</param>
        public MobileCapturedFilesInfoReq2(byte[] msg)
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
                    byte[] guid = new byte[16];
                    Util.CopyArray(msg, offset, guid, 0, 16);
                    _guid = new Guid(guid);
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

            // The buffer is sized for the whole Guid, so all sixteen bytes fit even though the
            // offset moves forward by only two below.
            byte[] msg = new byte[header.Length + MIN_DATA_LENGTH];
            int offset = 0;
            Util.CopyArray(header, 0, msg, offset, header.Length);
            offset += header.Length;
            // This copies four address bytes, so the endpoint has to be IPv4.
            Util.CopyArray(_originatorIP.Address.GetAddressBytes(), 0, msg, offset, 4);
            offset += 4;
            // The port is written as two host-order bytes. A reader that uses ToUInt16 gets back
            // the original value.
            Util.CopyArray(BitConverter.GetBytes((Int16)_originatorIP.Port), 0, msg, offset, 2);
            offset += 2;
            // The Guid uses ToByteArray ordering, so the reader must rebuild it with the
            // Guid(byte[]) constructor.
            byte[] guidBytes = _guid.ToByteArray();
            Util.CopyArray(guidBytes, 0, msg, offset, guidBytes.Length);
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
        public Guid Guid
        {
            get
            {
                return _guid;
            }
        }
        #endregion

        #region ToString
        /// <summary>
        /// toString.
        /// </summary>
        /// <returns>A string.</returns>
        public override string ToString()
        {
            // The log line includes neither the endpoint nor the guid.
            return string.Format("MobileCapturedFilesInfoReq2:{0}", base.ToString());
        }
        #endregion
    }
}

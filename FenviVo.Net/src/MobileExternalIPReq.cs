using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
    /// <summary>
    /// Message that is sent by the mobile client in order to get its external ip address from the server.
    /// </summary>    
    public class MobileExternalIPReq : NetMessage
    {
        #region constructors
        /// <summary>
        /// Message that is sent by the mobile client in order to get its external ip address from the server.
        /// </summary>    
        /// <param name="originatorType">Identifies originator's type.</param>
        public MobileExternalIPReq(eOriginatorType originatorType)
            : base(NetMessage.ID_MOBILE_EXTERNAL_IP_REQ, originatorType)
        {
        }
        /// <summary>
        /// Message that is sent by the mobile client in order to get its external ip address from the server.
        /// </summary>
        /// <param name="msg">The buffer message.</param>
        public MobileExternalIPReq(byte[] msg)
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
            // Only the header is parsed.
            int offset = base.DeSerialize(version, msg);
            // Valid only when the header is read.
            _isValid = offset > 0;
            return offset;
        }
        /// <summary>
        /// Serialize the message.
        /// </summary>
        /// <param name="version">The version of the serialization implementation.</param>
        /// <returns>Returns null if serialization failed.</returns>
        public override byte[] Serialize(eSerializationVersion version)
        {
            // The message is the header with nothing appended.
            return base.Serialize(version);
        }
        #endregion

        #region ToString
        /// <summary>
        /// toString.
        /// </summary>
        /// <returns>A string.</returns>
        public override string ToString()
        {
            // There are no body fields to log.
            return string.Format("MobileExternalIPReq:{0}", base.ToString());
        }
        #endregion
    }
}

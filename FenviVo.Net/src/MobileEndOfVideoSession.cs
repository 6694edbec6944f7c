using FenviVo.Common;

namespace FenviVo.Net
{
    #region MobileEndOfVideoSession
    /// <summary>
    /// Informs the datacenter that the mobile application received the last packet of requested video data.
    /// </summary>
    public class MobileEndOfVideoSession : NetMessage
    {
        #region constructors
        /// <summary>
        /// Informs the datacenter that the mobile application received the last packet of requested video data.
        /// </summary>    
        /// <param name="originatorType">Identifies originator's type.</param>
        public MobileEndOfVideoSession(eOriginatorType originatorType)
            : base(NetMessage.ID_MOBILE_END_OF_VIDEO_SESSION, originatorType)
        {
        }
        /// <summary>
        /// Informs the datacenter that the mobile application received the last packet of requested video data.
        /// </summary>
        /// <param name="msg">The buffer message.</param>
        public MobileEndOfVideoSession(byte[] msg)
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
        /// <returns>Returns the index of the buffer message from which parsing should continue, -1 if
        /// the deserialization failed.</returns>
        protected override int DeSerialize(eSerializationVersion version, byte[] msg)
        {
            // No body follows the header.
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
            // The serialized form is the header alone.
            return base.Serialize(version);
        }
        #endregion

        #region ToString
        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            // Only the header fields are logged.
            return string.Format("MobileEndOfVideoSession:{0}", base.ToString());
        }
        #endregion
    }
    #endregion
}

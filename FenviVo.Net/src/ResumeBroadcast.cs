using FenviVo.Generic;
using FenviVo.Common;

namespace FenviVo.Net
{
    /// <summary>
    /// Resume Broadcast direction.
    /// <para/>
    /// </summary>
    public class ResumeBroadcast : NetMessage
    {

        /// <summary>
        /// Class Constructor
        /// <para/>
        /// <param name="originatorType"></param>
        /// </summary>
        public ResumeBroadcast(FenviVo.Common.eOriginatorType originatorType)
            : base(NetMessage.ID_RESUME_BROADCAST, originatorType)
        {
        }

        /// <summary>
        /// Deserializes this object
        /// <para/>
        /// <param name="msg"></param>
        /// </summary>
        public ResumeBroadcast(byte[] msg)
        {
            DeSerialize(eSerializationVersion.v1, msg);
        }

        /// <summary>
        /// This function overrides base class functionality
        /// <para/>
        /// Performs the deserialization of this object out of an array of bytes
        /// <param name="version"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        protected override int DeSerialize(eSerializationVersion version, byte[] msg)
        {
            int index = base.DeSerialize(version, msg);

            // Valid only when the header is read.
            _isValid = index > 0;
            return index;
        }

        /// <summary>
        /// Serializes this object
        /// </summary>
        public override byte[] Serialize(eSerializationVersion version)
        {
            // No XML is appended, so the wire form is the header only.
            return base.Serialize(version);
        }

        /// <summary>
        /// This function overrides base class functionality
        /// <para/>
        /// </summary>
        public override string ToString()
        {
            return string.Format("ResumeBroadcast:{0}", base.ToString());
        }
    }
}

using System;

using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
    /// <summary>
    /// This message has no body. It is only the base header with its own message type.
    /// </summary>
    public class MobileMediaFrameAck : NetMessage
    {
        /// <summary>
        /// MobileMediaFrameAck constructor
        /// </summary>
        /// <param name="originatorType">Who is sender of this message: Server, Client or Grabber</param>
        public MobileMediaFrameAck( eOriginatorType originatorType )
            : base( NetMessage.ID_MOBILE_MEDIA_FRAME_ACK, originatorType )
        {
        }

        /// <summary>
        /// MobileMediaFrameAck constructor
        /// </summary>
        /// <param name="msg"></param>
        public MobileMediaFrameAck( byte[] msg )
        {
            DeSerialize( eSerializationVersion.v1, msg );
        }

        protected override int DeSerialize( eSerializationVersion version, byte[] msg )
        {
            // Valid only when the header is read; the base's index is passed through.
            int index = base.DeSerialize( version, msg );

            _isValid = index > 0;
            return index;
        }

        public override byte[] Serialize( eSerializationVersion version )
        {
            return base.Serialize( version );
        }
        
        public override string ToString()
        {
            return string.Format( "MobileMediaFrameAck:{0}", base.ToString() );
        }
    }
}

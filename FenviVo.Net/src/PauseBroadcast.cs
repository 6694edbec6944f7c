/*
 * A pause-broadcast command that carries nothing beyond the NetMessage header: Serialize returns
 * the header bytes alone, and the byte-array constructor runs DeSerialize, which only reads the
 * header.
 */
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
	//============================================================
	// class PauseBroadcast
	//============================================================
	public class PauseBroadcast : NetMessage
	{
		public PauseBroadcast( eOriginatorType originatorType ) : base( NetMessage.ID_PAUSE_BROADCAST, originatorType )
		{
		}

		public PauseBroadcast( byte[] msg )
		{
			DeSerialize( eSerializationVersion.v1, msg );
		}

		/// <summary>
		/// Valid only when the header is read; a -1 from the base is passed back.
		/// </summary>
		protected override int DeSerialize( eSerializationVersion version, byte[] msg )
		{
			int	next = base.DeSerialize( version, msg );

			_isValid = next > 0;
		
			return next;
		}

		public override byte[] Serialize( eSerializationVersion version )
		{
			// There is no payload, so the header is the whole message.
			return base.Serialize( version );
		}

		public override string ToString()
		{
			return string.Format( "PauseBroadcast:{0}", base.ToString() );
		}
	}
}

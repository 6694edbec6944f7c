using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
	//============================================================
	// class EndOfSessionReport
	//============================================================
	public class EndOfSessionReport : NetMessage
	{
		/// <summary>
		/// Sent to the presence server when the session ends (sign out, exit); the header alone
		/// carries its meaning.
		/// </summary>
		public EndOfSessionReport( eOriginatorType originatorType ) : base( ID_END_OF_SESSION_REPORT, originatorType )
		{
		}

		public EndOfSessionReport( byte[] msg )
		{
			DeSerialize( eSerializationVersion.v1, msg );
		}

		/// <summary>
		/// Valid only when the header is read.
		/// </summary>
		protected override int DeSerialize( eSerializationVersion version, byte[] msg )
		{
			int	next = base.DeSerialize( version, msg );

			_isValid = next > 0;

			return next;
		}

		public override byte[] Serialize( eSerializationVersion version )
		{
			return base.Serialize( version );
		}

		public override string ToString()
		{
			return string.Format( "EndOfSessionReport:{0}", base.ToString() );
		}
	}
}

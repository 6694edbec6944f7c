using System;
using System.Text;
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
	//============================================================
	// class Ping
	//============================================================
	public class Ping : NetMessage
	{
		/// <summary>
		/// Only the low 16 bits of the status hold the version; the upper bits are left clear.
		/// </summary>
		private const long			VERSION_MASK = 0xFFFF;

		private long				_timestamp = 0;
		private long				_status = 0;
		private string				_login = "";
	
		public Ping( eOriginatorType originatorType, string login, Version version ) : base( NetMessage.ID_PING, originatorType )
		{
			// Ticks of local time, in 100 ns units, not Unix milliseconds.
			_timestamp	= DateTime.Now.Ticks;
			_login		= login;
			// store major & minor versions as a 16-bit word
			_status		= ( version.Major << 8 | version.Minor );
		}

		public Ping( byte[] msg )
		{
			DeSerialize( eSerializationVersion.v1, msg );
		}

		/// <summary>
		/// Body: 8-byte timestamp, 8-byte status, then the login filling the rest of the message
		/// with no length prefix.
		/// </summary>
		protected override int DeSerialize( eSerializationVersion version, byte[] msg )
		{
			int	next = base.DeSerialize( version, msg );

			if( next > 0  &&  msg.Length - next >= 16 )
			{
				_timestamp	= BitConverter.ToInt64( msg, next );
				next += 8;

				_status = BitConverter.ToInt64( msg, next );
				next += 8;

				// The login consumes every remaining byte, so nothing may be appended after it.
				_login = Encoding.UTF8.GetString( msg, next, msg.Length - next );
				next += msg.Length - next;

				_isValid = true;

				return next;
			}

			return -1;
		}

		public override byte[] Serialize( eSerializationVersion version )
		{
			byte[]		tmp = base.Serialize( version );
			byte[]		data = new byte[ tmp.Length + 16 + Encoding.UTF8.GetByteCount(_login) ];

			byte[]		tmp2 = null;
			int			pos = 0;

			Util.CopyArray( tmp, 0, data, pos, tmp.Length );
			pos += tmp.Length;

			tmp2 = BitConverter.GetBytes( _timestamp );
			Util.CopyArray( tmp2, 0, data, pos, tmp2.Length ); 
			pos += tmp2.Length;

			tmp2 = BitConverter.GetBytes( _status );
			Util.CopyArray( tmp2, 0, data, pos, tmp2.Length );
			pos += tmp2.Length;

			tmp2 = Encoding.UTF8.GetBytes( _login );
			Util.CopyArray( tmp2, 0, data, pos, tmp2.Length );
			pos += tmp2.Length; 

			return data;
		}

		public long Timestamp
		{
			get { return _timestamp; }
		}

		public Version Version
		{
			get
			{
				// retrieve major & minor versions from the status word
				ushort low = (ushort)(_status & VERSION_MASK);
				// Example: a status of 0x0205 gives version 2.5; minor values over 255 would spill
				// into the major byte.
				return new Version( low >> 8, low & 0xFF ); 
			}
		}

		public string Login
		{
			get { return _login; }
		}

		public override string ToString()
		{
			return string.Format("Ping:{0};timestamp={1};version={2};login={3}", base.ToString(), _timestamp, Version, _login );
		}
    }
}

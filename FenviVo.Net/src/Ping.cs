/*
 * A keep-alive message that carries a timestamp, a status word holding the sender's major and
 * minor version, and a login after the NetMessage header. The sending constructor takes the
 * current local time in ticks and packs the version into the low 16 bits of the status word, which
 * the Version property unpacks again. Serialize writes two 8-byte values and then the login as
 * UTF-8 with no length prefix. DeSerialize, run by the byte-array constructor, reads the login
 * from all bytes that remain.
 */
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
		/// Keeps the low 16 bits of the status word, where the version is stored.
		/// </summary>
		private const long			VERSION_MASK = 0xFFFF;

		private long				_timestamp = 0;
		private long				_status = 0;
		private string				_login = "";
	
		public Ping( eOriginatorType originatorType, string login, Version version ) : base( NetMessage.ID_PING, originatorType )
		{
			// Ticks of local time in 100-nanosecond units, not Unix milliseconds as in the other
			// messages here.
			_timestamp	= DateTime.Now.Ticks;
			_login		= login;
			// store major & minor versions as a 16-bit word
			_status		= ( version.Major << 8 | version.Minor );
		}

		public Ping( byte[] msg )
		{
			DeSerialize( eSerializationVersion.v1, msg );
		}

		protected override int DeSerialize( eSerializationVersion version, byte[] msg )
		{
			int	next = base.DeSerialize( version, msg );

			// The 16 bytes of timestamp and status must follow the header; the login may be empty.
			if( next > 0  &&  msg.Length - next >= 16 )
			{
				_timestamp	= BitConverter.ToInt64( msg, next );
				next += 8;

				_status = BitConverter.ToInt64( msg, next );
				next += 8;

				// The login takes every remaining byte, so it has to stay the last field.
				_login = Encoding.UTF8.GetString( msg, next, msg.Length - next );
				next += msg.Length - next;

				_isValid = true;

				return next;
			}

			return -1;
		}

		public override byte[] Serialize( eSerializationVersion version )
		{
			byte[]		header = base.Serialize( version );
			byte[]		data = new byte[ header.Length + 16 + Encoding.UTF8.GetByteCount(_login) ];

			byte[]		bytes = null;
			int			pos = 0;

			Util.CopyArray( header, 0, data, pos, header.Length );
			pos += header.Length;

			bytes = BitConverter.GetBytes( _timestamp );
			Util.CopyArray( bytes, 0, data, pos, bytes.Length ); 
			pos += bytes.Length;

			bytes = BitConverter.GetBytes( _status );
			Util.CopyArray( bytes, 0, data, pos, bytes.Length );
			pos += bytes.Length;

			bytes = Encoding.UTF8.GetBytes( _login );
			Util.CopyArray( bytes, 0, data, pos, bytes.Length );
			pos += bytes.Length; 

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
				// Example: status 780 (0x030C) gives major 3 and minor 12; any bits above the low
				// 16 are ignored.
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

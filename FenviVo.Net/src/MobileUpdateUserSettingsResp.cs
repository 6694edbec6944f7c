/*
 * Carries the result of a user settings update: the settings, a success flag and an error text
 * after the NetMessage header. The first sending constructor leaves success true, and the second
 * sets it false and stores the text. Serialize writes the settings' fixed block, a success byte, a
 * length byte and up to 255 bytes of UTF-8 text. DeSerialize, run by the byte-array constructor,
 * reads the settings and then reads the flag and text only if bytes remain, so a message that ends
 * right after the settings still counts as valid.
 */
using System;
using System.Text;
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
	//============================================================
	// class MobileUpdateUserSettingsResp
	//============================================================
	public class MobileUpdateUserSettingsResp : NetMessage
	{
		private UserSettings	_settings			= new UserSettings();
		private bool			_success			= true;
		private string			_errorDescription	= "";

		public MobileUpdateUserSettingsResp( eOriginatorType originatorType, UserSettings settings ) : base( NetMessage.ID_MOBILE_UPDATE_USER_SETTINGS_RESP, originatorType )
		{
			_settings	= settings;
			_success	= true;
		}

		public MobileUpdateUserSettingsResp( eOriginatorType originatorType, UserSettings settings, string errorDescription ) : base( NetMessage.ID_MOBILE_UPDATE_USER_SETTINGS_RESP, originatorType )
		{
			_settings			= settings;
			_success			= false;
			_errorDescription	= errorDescription;
		}

		public MobileUpdateUserSettingsResp( byte[] msg )
		{
			DeSerialize( eSerializationVersion.v1, msg );
		}

		protected override int DeSerialize( eSerializationVersion version, byte[] msg )
		{
			int	next = base.DeSerialize( version, msg );

			try
			{
				// Only the settings' minimum must follow the header; the flag and text are
				// optional when reading.
				if( next > 0  &&  msg.Length - next >= _settings.MinSerializedLength )
				{
					next = _settings.DeSerialize( version, msg, next );

					if( next > 0 )
					{
						// With nothing left after the settings, success keeps its default true and
						// the error text stays empty.
						if( next < msg.Length )
						{
							_success = msg[next] > 0;
							next++;

							// msg[next] is the length byte and the text starts one byte after it,
							// e.g. length 5 at offset 40 reads bytes 41 to 45 and moves next to
							// 46.
							_errorDescription = Encoding.UTF8.GetString( msg, next + 1, msg[next] );
							next += 1 + msg[next];
						}

						_isValid = true;
					}
                
					return next;
				}
			}
			catch( Exception e )
			{
				System.Console.WriteLine( "### " + e.Message );
			}

			return -1;
		}

		public override byte[] Serialize( eSerializationVersion version )
		{
			byte[]	header = base.Serialize( version );
			// The text is counted at most 255 bytes here, the largest value the one-byte length
			// can hold, so the buffer matches what is copied.
			byte[]	data = new byte[ header.Length + _settings.MinSerializedLength + 1 + 1 + Math.Min(byte.MaxValue, Encoding.UTF8.GetByteCount(_errorDescription)) ];

			int		pos = 0;

			Util.CopyArray( header, 0, data, pos, header.Length );
			pos += header.Length;

			// Only the settings' fixed minimum block is written, the amount DeSerialize checks
			// for.
			Util.CopyArray( _settings.Serialize(version), 0, data, pos, _settings.MinSerializedLength );
			pos += _settings.MinSerializedLength;

			// Written as 1 or 0; the reader takes any nonzero byte as success.
			data[pos] = _success ? (byte)1 : (byte)0;
			pos++;

			// The length is one byte, so at most the first 255 bytes of the text are sent.
			data[pos] = (byte)Math.Min( byte.MaxValue, Encoding.UTF8.GetByteCount( _errorDescription ) );
			pos++;

			Util.CopyArray( Encoding.UTF8.GetBytes(_errorDescription), 0, data, pos, Math.Min(byte.MaxValue, Encoding.UTF8.GetByteCount(_errorDescription)) );
			pos += Encoding.UTF8.GetByteCount( _errorDescription );

			return data;
		}

		public UserSettings Settings
	    {
			get { return _settings; }
		}

		public bool Successful
		{
			get { return _success; }
		}

		public string ErrorDescription
		{
			get { return _errorDescription; }
		}

		public override string ToString()
		{
			return string.Format( "MobileUpdateUserSettingsResp:{0}, settings: {1}, success: {2}, error: {3}", base.ToString(), _settings, _success, _errorDescription );
		}
	}
}

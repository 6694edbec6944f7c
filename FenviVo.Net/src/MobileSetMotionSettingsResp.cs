/*
 * Carries the result of applying motion settings to a grabber: its Guid, the settings, a success
 * flag and an error text, all placed after the NetMessage header. The first sending constructor
 * leaves success true with an empty error text, and the second sets it false and stores the given
 * text. Serialize writes the header, 16 Guid bytes, the settings' fixed block, one success byte,
 * one length byte and then the UTF-8 text. DeSerialize, run by the byte-array constructor, reads
 * these back in the same order and returns the offset just past the text, or -1.
 */
using System;
using FenviVo.Common;
using System.Text;
using FenviVo.Generic;

namespace FenviVo.Net
{
	//============================================================
	// class MobileSetMotionSettingsResp
	//============================================================
	public class MobileSetMotionSettingsResp : NetMessage
	{
		/// <summary>
		/// Counts the 16 Guid bytes, the success byte and the text length byte; the settings block
		/// and the text bytes come on top of this.
		/// </summary>
		private const int	MIN_DATA_LENGTH = 18;	// bytes

		private MotionSettings		_settings			= new MotionSettings();
		private Guid				_grabber			= Guid.Empty;
		private bool				_success			= true;
		private string				_errorDescription	= "";

		public MobileSetMotionSettingsResp( eOriginatorType originatorType, Guid grabber, MotionSettings settings ) : base( NetMessage.ID_MOBILE_SET_MOTION_SETTINGS_RESP, originatorType )
		{
			_grabber	= grabber;
			_settings	= settings;
			_success	= true;
		}

		public MobileSetMotionSettingsResp( eOriginatorType originatorType, Guid grabber, MotionSettings settings, string errorDescription ) : base( NetMessage.ID_MOBILE_SET_MOTION_SETTINGS_RESP, originatorType )
		{
			_grabber			= grabber;
			_settings			= settings;
			_success			= false;
			_errorDescription	= errorDescription;
		}

		/// <summary>
		/// Reads the message back from received bytes using serialization version v1.
		/// </summary>
		public MobileSetMotionSettingsResp( byte[] msg )
		{
			DeSerialize( eSerializationVersion.v1, msg );
		}

		/// <summary>
		/// Reads back what Serialize writes; a description length past the end of the buffer makes
		/// GetString throw, and -1 is returned.
		/// </summary>
		protected override int DeSerialize( eSerializationVersion version, byte[] msg )
		{
			int	next = base.DeSerialize( version, msg );

			try
			{
				// At least 18 + MinSerializedLength bytes must follow the header, so the shortest
				// message accepted is one with an empty error text.
				if( next > 0  &&  msg.Length - next >= MIN_DATA_LENGTH + _settings.MinSerializedLength )
				{
					byte[]	guid = new byte[16];
					Util.CopyArray( msg, next, guid, 0, 16 );
					_grabber = new Guid( guid );
					next += 16;

					// The settings read their own block and return the offset after it; a negative
					// offset fails the whole message.
					next = _settings.DeSerialize( version, msg, next );
					if( next < 0 )
					{
						return -1;
					}

					// Any nonzero byte counts as success, although Serialize only writes 1 or 0.
					_success = msg[next] > 0;
					next++;

					// One byte gives the text length, so the text spans 0 to 255 bytes, e.g.
					// length 12 at offset 60 means text bytes 61 to 72 and next ends at 73.
					int	len = msg[next];
					next++;
					_errorDescription = Encoding.UTF8.GetString( msg, next, len );
					next += len;

					_isValid = true;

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
			// Settings add only MinSerializedLength bytes, the fixed block DeSerialize expects,
			// and the two 1s are the success and length bytes.
			byte[]	data = new byte[ header.Length + _grabber.ToByteArray().Length + _settings.MinSerializedLength + 1 + 1 + Encoding.UTF8.GetByteCount(_errorDescription) ];

			int		pos = 0;

			Util.CopyArray( header, 0, data, pos, header.Length );
			pos += header.Length;

			Util.CopyArray( _grabber.ToByteArray(), 0, data, pos, 16 );
			pos += 16;

			// Only the first MinSerializedLength bytes of the settings' output are copied, keeping
			// the block the size the reader checks for.
			Util.CopyArray( _settings.Serialize(version), 0, data, pos, _settings.MinSerializedLength );
			pos += _settings.MinSerializedLength;

			data[pos] = _success ? (byte)1 : (byte)0;
			pos++;

			data[pos] = (byte)Encoding.UTF8.GetByteCount( _errorDescription );
			pos++;

			Util.CopyArray( Encoding.UTF8.GetBytes(_errorDescription), 0, data, pos, Encoding.UTF8.GetByteCount(_errorDescription) );
			pos += Encoding.UTF8.GetByteCount( _errorDescription );

			return data;
		}

		public Guid Grabber
		{
			get { return _grabber; }
		}

		public MotionSettings Settings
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
			return string.Format( "MobileSetMotionSettingsResp: {0}, settings: {1}, success: {2}, error: {3}", base.ToString(), _settings, _success, _errorDescription );
		}
	}
}

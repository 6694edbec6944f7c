/*
 * Asks for a user's settings to be updated, carrying one UserSettings object after the NetMessage
 * header. Serialize appends whatever bytes the settings produce. DeSerialize, called by the
 * byte-array constructor, hands the bytes after the header to UserSettings.DeSerialize and takes
 * the offset it returns as the end of the message.
 */
using System;
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
	//============================================================
	// class MobileUpdateUserSettingsReq
	//============================================================
	public class MobileUpdateUserSettingsReq : NetMessage
	{
		private UserSettings	_settings = new UserSettings();
	
		public MobileUpdateUserSettingsReq( eOriginatorType originatorType, UserSettings settings ) : base( NetMessage.ID_MOBILE_UPDATE_USER_SETTINGS_REQ, originatorType )
		{
			_settings = settings;
		}

		public MobileUpdateUserSettingsReq( byte[] msg )
		{
			DeSerialize( eSerializationVersion.v1, msg );
		}

		protected override int DeSerialize( eSerializationVersion version, byte[] msg )
		{
			int	next = base.DeSerialize( version, msg );
		
			try
			{
				// Buffers shorter than the settings' minimum after the header are refused before
				// parsing, and -1 is returned, just as when an exception is caught.
				if( next > 0  &&  msg.Length - next >= _settings.MinSerializedLength )
				{
					next = _settings.DeSerialize( version, msg, next );

					// Validity follows the settings parse: a zero or negative offset leaves the
					// message invalid and is passed back as is.
					_isValid = next > 0;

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
			// Unlike the response messages, the whole settings output is appended, not just its
			// minimum block.
			byte[]	settings = _settings.Serialize( version );
			byte[]	data = new byte[ header.Length + settings.Length ];

			int		pos = 0;
		
			Util.CopyArray( header, 0, data, pos, header.Length );
			pos += header.Length;

			Util.CopyArray( settings, 0, data, pos, settings.Length );
			pos += settings.Length;
		
			return data;
		}

		public UserSettings Settings
	    {
			get { return _settings; }
		}

		public override string ToString()
		{
			return string.Format( "MobileUpdateUserSettingsReq:{0}; settings: {1}", base.ToString(), _settings );
		}
	}
}

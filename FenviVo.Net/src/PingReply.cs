/*
 * Answers a Ping with the echoed timestamp and a 64-bit status word that packs six one-byte
 * fields: account status, authentication, service type, version update status, media transport and
 * account level. The sending constructor shifts each value into its own byte, and each getter
 * masks and shifts its byte back out. Serialize writes the timestamp and the status word as two
 * 8-byte values after the NetMessage header, and DeSerialize, run by the byte-array constructor,
 * reads them back in the same order.
 */
using System;
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
	//============================================================
	// class PingReply
	//============================================================
	public class PingReply : NetMessage
	{
		/// <summary>
		/// Each mask picks one byte of the status word: bits 0 to 7 account status, 8 to 15
		/// authenticated, 16 to 23 service type, 24 to 31 version update, 32 to 39 transport, 40 to
		/// 47 account level.
		/// </summary>
		private const long			ACCOUNT_STATUS_MASK	= 0xFF;
		private const long			AUTHENTICATED_MASK	= 0xFF00;
		private const long			SERVICE_TYPE_MASK	= 0xFF0000;
		private const long			VERSION_UPDATE_MASK	= 0xFF000000;
		private const long			MEDIA_TRANSPORT_MASK = 0xFF00000000;
		private const long			ACCOUNT_LEVEL_MASK	= 0xFF0000000000;

		public PingReply(eOriginatorType originatorType, long timestamp, eUserAccountStatus userAccountStatus, bool authenticated, UserInfo.eServiceType serviceType, eVersionUpdateStatus versionUpdate, eTransport mediaTransport, UserInfo.eLevel accountLevel ) : base(NetMessage.ID_PING_REPLY, originatorType)
		{
			_timestamp = 0;
			_status = 0;
			_timestamp	= timestamp;

			// Each value has to fit in one byte for its getter to read it back unchanged; e.g.
			// status 2, authenticated, service 1, update 0, transport 1 and level 3 give
			// 0x030100010102.
			_status = (int)userAccountStatus;
			_status |= (long)(authenticated ? 1 : 0) << 8;
			_status |= (long)serviceType << 16;
			_status |= (long)versionUpdate << 24;
			_status |= (long)mediaTransport << 32;
			_status |= (long)accountLevel << 40;
		}
		private long				_timestamp = 0;
		private long				_status = 0;
	
		public PingReply( byte[] msg )
		{
			DeSerialize( eSerializationVersion.v1, msg );
		}

		protected override int DeSerialize( eSerializationVersion version, byte[] msg )
		{
			int	next = base.DeSerialize( version, msg );

			// At least 16 bytes must follow the header; any bytes beyond them are ignored, and the
			// returned offset points just past the status word.
			if( next > 0  &&  msg.Length - next >= 16 )
			{
				_timestamp	= BitConverter.ToInt64( msg, next );
				next += 8;

				_status = BitConverter.ToInt64( msg, next );
				next += 8;

				_isValid = true;

				return next;
			}

			return -1;
		}

		public override byte[] Serialize( eSerializationVersion version )
		{
			byte[]	header = base.Serialize( version );
			byte[]	data = new byte[ header.Length + 16 ];

			int		pos	= 0;
			byte[]	bytes = null;

			Util.CopyArray( header, 0, data, pos, header.Length );
			pos += header.Length;

			bytes = BitConverter.GetBytes( _timestamp );
			Util.CopyArray( bytes, 0, data, pos, bytes.Length );
			pos += bytes.Length;

			bytes = BitConverter.GetBytes( _status );
			Util.CopyArray( bytes, 0, data, pos, bytes.Length );
			pos += bytes.Length;

			return data;
		}

		public long Timestamp
		{
			get { return _timestamp; }
		}

		public eUserAccountStatus UserAccountStatus
		{
			get { return (eUserAccountStatus)(_status & ACCOUNT_STATUS_MASK); }
		}

		public bool Authenticated
		{
			// Any nonzero value in the second byte counts as authenticated.
			get { return ((_status & AUTHENTICATED_MASK) >> 8) > 0; }
		}

		public UserInfo.eServiceType ServiceType
		{
			get { return (UserInfo.eServiceType)((_status & SERVICE_TYPE_MASK) >> 16); }
		}

		public eVersionUpdateStatus VersionUpdate
		{
			get { return (eVersionUpdateStatus)((_status & VERSION_UPDATE_MASK) >> 24); }
		}

		public eTransport MediaTransport
		{
			get { return (eTransport)((_status & MEDIA_TRANSPORT_MASK) >> 32); }
		}
		public UserInfo.eLevel AccountLevel
		{
			get { return (UserInfo.eLevel)((_status & ACCOUNT_LEVEL_MASK) >> 40); }
		}

		public override string ToString()
		{
			return string.Format("PingReply: {0}, timestamp: {1}, account_status: {2}, auth: {3}, service: {4}, version_update: {5}, media={6}, level: {7}", base.ToString(), _timestamp, UserAccountStatus, Authenticated, ServiceType, VersionUpdate, MediaTransport, AccountLevel );
		}
	}
}

using System;

namespace FenviVo.Net
{
	/// <summary>
	/// Base of every protocol message. The wire form is a 3-byte header (2-byte id, 1-byte
	/// originator type) followed by a type-specific body; subclasses append their body after the
	/// bytes returned by Serialize and resume reading at the offset returned by DeSerialize.
	/// </summary>
	public abstract class NetMessage
	{


		/// <summary>
		/// The header size is LENGTH_ID + LENGTH_CLIENT_TYPE = 3 bytes. Serialize, DeSerialize,
		/// ExtractID and ExtractClientType all depend on these two values, so changing either one
		/// changes the wire format for every peer.
		/// </summary>
		protected const int LENGTH_ID = 2;
		protected const int LENGTH_CLIENT_TYPE = 1;

		// -------------------
		// Network messages
		// --------------------

		public const UInt16 ID_PING								= 1;		// Client   <-> Server
		public const UInt16 ID_PING_REPLY						= 2;		// Client   <-> Server
		public const UInt16 ID_TUNNEL_TRANSPORTER				= 3;		// Client   <-> Server

		public const UInt16 ID_GRABBER_STATUS_REQ				= 4;		// Viewer   <-> Server
		public const UInt16 ID_GRABBER_STATUS_RESP				= 5;		// Viewer   <-> Server

		public const UInt16 ID_CLIENT_LIST_REQ					= 6;		// Viewer   <-> Server
		public const UInt16 ID_CLIENT_LIST_RESP					= 7;		// Viewer   <-> Server

		public const UInt16 ID_GRABBER_ACTIVATION_REQ			= 8;		// Viewer   <-> Server
		public const UInt16 ID_GRABBER_ACTIVATION_RESP			= 9;		// Viewer   <-> Server

		public const UInt16 ID_REGISTRATION_REQ					= 10;		// Viewer   <-> Server
		public const UInt16 ID_REGISTRATION_RESP				= 11;		// Viewer   <-> Server

		public const UInt16 ID_AUTHENTICATION_REQ				= 12;		// Viewer   <-> Server
		public const UInt16 ID_AUTHENTICATION_RESP				= 13;		// Viewer   <-> Server


		public const UInt16 ID_USER_GRABBER_LIST_REQ			= 14;		// Viewer   <-> Server
		public const UInt16 ID_USER_GRABBER_LIST_RESP			= 15;		// Viewer   <-> Server

		public const UInt16 ID_EXTERNAL_IP_REQ					= 16;		// Viewer   <-> Server
		public const UInt16 ID_EXTERNAL_IP_RESP					= 17;		// Viewer   <-> Server

		public const UInt16 ID_ERROR_RESP						= 18;		// Server   <-> Viewer/Grabber

		public const UInt16 ID_GRABBER_ACTIVATION_REPORT		= 19;		// Server   <-> Grabber

		public const UInt16 ID_USER_LIST_REQ					= 20;		// Viewer   <-> Server
		public const UInt16 ID_USER_LIST_RESP					= 21;		// Viewer   <-> Server

		public const UInt16 ID_REGISTER_DIAGNOSTICS_LISTENER_REQ	= 22;		// Viewer   <-> Server
		public const UInt16 ID_UNREGISTER_DIAGNOSTICS_LISTENER_REQ	= 23;		// Viewer   <-> Server
		public const UInt16 ID_DIAGNOSTICS_REPORT					= 24;		// Server   <-> Viewer

		public const UInt16 ID_UPLOAD_DOWNLOAD_RATE_REPORT	= 25;		// Server   <-> Viewer
		public const UInt16 ID_IN_QUEUE_SIZE_REPORT			= 26;		// Server   <-> Viewer
		public const UInt16 ID_OUT_QUEUE_SIZE_REPORT		= 27;		// Server   <-> Viewer
		public const UInt16 ID_CLIENT_HANDLER_COUNT_REPORT	= 28;		// Server   <-> Viewer

		public const UInt16 ID_CLIENT_PROPERTY_CHANGED			= 29;		// Server   <-> Viewer
		public const UInt16 ID_CLIENT_ADDED						= 30;		// Server   <-> Viewer
		public const UInt16 ID_CLIENT_REMOVED					= 31;		// Server   <-> Viewer
		public const UInt16 ID_CLIENT_LIST_CLEARED				= 32;		// Server   <-> Viewer

		public const UInt16 ID_USER_PROPERTY_CHANGED			= 33;		// Server   <-> Viewer
		public const UInt16 ID_USER_ADDED						= 34;		// Server   <-> Viewer
		public const UInt16 ID_USER_REMOVED						= 35;		// Server   <-> Viewer
		public const UInt16 ID_USER_LIST_CLEARED				= 36;		// Server   <-> Viewer

		public const UInt16 ID_DELETE_USERS_REQ					= 37;		// Server   <-> Viewer
		public const UInt16 ID_UPDATE_USERS_REQ					= 38;		// Server   <-> Viewer

		public const UInt16 ID_USER_STATISTICS_REQ				= 39;		// Server   <-> Viewer
		public const UInt16 ID_USER_STATISTICS_RESP				= 40;		// Server   <-> Viewer

		public const UInt16 ID_GET_PRESENCE_SERVER_SETTINGS_REQ	= 41;		// Server   <-> Viewer
		public const UInt16 ID_GET_PRESENCE_SERVER_SETTINGS_RESP= 42;		// Server   <-> Viewer
		public const UInt16 ID_SET_PRESENCE_SERVER_SETTINGS_REQ	= 43;		// Server   <-> Viewer

		public const UInt16 ID_LOCAL_STATION_PARAMETERS_REPORT		= 44;		// Grabber   <-> Server
		public const UInt16 ID_LOCAL_STATION_PARAMETERS_REPORT_ACK	= 45;		// Grabber   <-> Server
		public const UInt16 ID_LOCAL_STATION_PARAMETERS_REQ			= 46;		// Viewer    <-> Server
		public const UInt16 ID_LOCAL_STATION_PARAMETERS_RESP		= 47;		// Server    <-> Viewer

		public const UInt16 ID_USER_COUNT_REPORT		= 48;		// Viewer   <-> Server

		public const UInt16 ID_USER_INFO_REQ			= 49;		// Viewer   <-> Server
		public const UInt16 ID_USER_INFO_RESP			= 50;		// Viewer   <-> Server
		public const UInt16 ID_USER_GUEST_LIST_REQ		= 51;		// Viewer   <-> Server
		public const UInt16 ID_USER_GUEST_LIST_RESP		= 52;		// Viewer   <-> Server

		public const UInt16 ID_SEND_NOTIFICATION_REQ	= 53;		// Viewer   <-> Server
		public const UInt16 ID_SEND_NOTIFICATION_RESP	= 54;		// Viewer   <-> Server


		public const UInt16 ID_PURGE_CLIENTS_REQ	= 55;		// Viewer   <-> Server
		public const UInt16 ID_PURGE_USERS_REQ	= 56;		// Viewer   <-> Server

		public const UInt16 ID_START_TRANSACTION_REQ	= 57;		// Viewer   <-> Server
		public const UInt16 ID_START_TRANSACTION_RESP	= 58;		// Viewer   <-> Server
		public const UInt16 ID_COMMIT_TRANSACTION_REQ	= 59;		// Viewer   <-> Server
		public const UInt16 ID_COMMIT_TRANSACTION_RESP	= 60;		// Viewer   <-> Server

		public const UInt16 ID_UPDATE_USERS_RESP	= 61;		// Viewer   <-> Server
		public const UInt16 ID_DELETE_USERS_RESP	= 62;		// Viewer   <-> Server

		public const UInt16 ID_GRABBER_ACTIVATION_ALLOWED_REQ	= 63;		// Viewer   <-> Server
		public const UInt16 ID_GRABBER_ACTIVATION_ALLOWED_RESP	= 64;		// Viewer   <-> Server

		public const UInt16 ID_SYSTEM_INFO_REQ	= 65;		// Viewer   <-> Server
		public const UInt16 ID_SYSTEM_INFO_RESP	= 66;		// Viewer   <-> Server
		public const UInt16 ID_LOCAL_STATION_PARAMETERS_REQ_2	= 67;		// Viewer   <-> Server
		public const UInt16 ID_LOCAL_STATION_PARAMETERS_RESP_2	= 68;		// Viewer   <-> Server

		public const UInt16 ID_UPDATE_USER_INFO_REQ		= 69;		// Viewer   <-> Server
		public const UInt16 ID_UPDATE_USER_INFO_RESP	= 70;		// Viewer   <-> Server

		public const UInt16 ID_PUBLIC_ACTIVE_CAM_LIST_REQ		= 71;		// Viewer   <-> Server
		public const UInt16 ID_PUBLIC_ACTIVE_CAM_LIST_RESP		= 72;		// Viewer   <-> Server

		public const UInt16 ID_PUBLISH_CAM_REQ					= 73;		// Viewer   <-> Server
		public const UInt16 ID_PUBLISH_CAM_RESP					= 74;		// Viewer   <-> Server

		public const UInt16 ID_CLIENT_IP_REPORT					= 75;		// Viewer/Grabber   <-> Server

		public const UInt16 ID_END_OF_SESSION_REPORT			= 76;		// Viewer   <-> Server
		public const UInt16 ID_SET_GRABBER_PARAM_REQ			= 77;		// Viewer   <-> Server

		public const UInt16 ID_AUTH_IDENTIFICATION_REQUEST		= 78;		// Server   <-> Viewer/Mobile
		public const UInt16 ID_AUTH_CHALLENGE_REQUEST			= 79;		// Server   <-> Viewer/Mobile
		public const UInt16 ID_AUTH_CHALLENGE_RESPONSE			= 80;		// Server   <-> Viewer/Mobile
		public const UInt16 ID_AUTH_RESULT						= 81;		// Server   <-> Viewer/Mobile

		public const UInt16 ID_MEDIA_SYSTEM_INFO_REQ			= 82;		// Server   <-> Viewer
		public const UInt16 ID_MEDIA_SYSTEM_INFO_RESP			= 83;		// Server   <-> Viewer

		public const UInt16 ID_MEDIA_SERVER_PING				= 84;		// Server   <-> Media Server

		public const UInt16 ID_MOTION_DETECTION_NOTIFICATION	= 85;		// Server   <-> MonitorAgent (or other processes )
		public const UInt16 ID_SET_MOTION_SETTINGS_REQ			= 86;		// Server   <-> MonitorAgent (or other processes )
		public const UInt16 ID_SET_MOTION_SETTINGS_RESP			= 87;		// Server   <-> MonitorAgent (or other processes )
		public const UInt16 ID_MONITOR_PING						= 88;		// MonitorAgent (or other processes ) <-> Server

		public const UInt16 ID_ALERT						= 89;		// MonitorAgent   <-> Server

		public const UInt16 ID_MOTION_DETECTION_NOTIFICATION_2	= 90;		// Server   <-> MonitorAgent (or other processes )

		/// <summary>
		/// Mobile ids start at 212 and media-server ids start at 300, so each group keeps its own
		/// range apart from the sequential 1..90 block.
		/// </summary>
		public const UInt16 ID_MOBILE_AUTHENTICATION_REQ = 212;  // Mobile <-> Server
		public const UInt16 ID_MOBILE_AUTHENTICATION_RESP = 213;  // Mobile <-> Server

		public const UInt16 ID_MOBILE_GRABBER_STATUS_CHANGED_NOTIF   = 214;  // Mobile <-> Server , Mobile ---> Server ---> Grabber; Mobile <--- Server <--- Grabber

		public const UInt16 ID_MOBILE_GRABBER_ACTIVATION_REQ = 215;  // Mobile <-> Server
		public const UInt16 ID_MOBILE_GRABBER_ACTIVATION_RESP = 216;  // Mobile <-> Server

		public const UInt16 ID_MOBILE_EXTERNAL_IP_REQ = 217;  // Mobile <-> Server
		public const UInt16 ID_MOBILE_EXTERNAL_IP_RESP = 218;  // Mobile <-> Server

		public const UInt16 ID_MOBILE_MEDIA_FRAME = 219;  // Mobile <-> Server , Server <--- Grabber
		public const UInt16 ID_MOBILE_SET_MEDIA_STREAM_QUALITY_REQ = 220;  // Mobile <-> Server <-> grabber
		public const UInt16 ID_MOBILE_SET_MEDIA_STREAM_QUALITY_RESP = 221;  // Mobile <-> Server <-> grabber
		public const UInt16 ID_MOBILE_GRABBER_STATUS_REQ = 222;  // Mobile <-> Server
		public const UInt16 ID_MOBILE_GRABBER_STATUS_RESP = 223;  // Mobile <-> Server

		public const UInt16 ID_MOBILE_MEDIA_FRAME_ACK = 224;  // Server <--- Grabber

		public const UInt16 ID_MOBILE_END_OF_VIDEO_SESSION = 225;  // Mobile <-> Server , Mobile ---> Server ---> Grabber; Mobile <--- Server <--- Grabber

		public const UInt16 ID_MOBILE_PLATFORM_REPORT = 226;

		public const UInt16 ID_MOBILE_REGISTRATION_REQ = 227;
		public const UInt16 ID_MOBILE_REGISTRATION_RESP = 228;
		public const UInt16 ID_MOBILE_CLIENT_IP_REPORT = 229;
		public const UInt16 ID_MOBILE_SET_GRABBER_PARAM_REQ = 230;
		public const UInt16 ID_MOBILE_SET_GRABBER_PARAM_RESP = 231;
		public const UInt16 ID_MOBILE_CAPTURED_FILES_INFO_REQ = 232;
		public const UInt16 ID_MOBILE_CAPTURED_FILES_INFO_RESP = 233;
		public const UInt16 ID_MOBILE_ARCHIVE_PLAYER_CMD_REQ = 234;
		public const UInt16 ID_MOBILE_ARCHIVE_PLAYER_CMD_RESP = 235;
		public const UInt16 ID_MOBILE_SET_GRABBER_PARAM_REQ2 = 236;
		public const UInt16 ID_MOBILE_UPDATE_USER_SETTINGS_REQ = 237;
		public const UInt16 ID_MOBILE_UPDATE_USER_SETTINGS_RESP = 238;
		public const UInt16 ID_MOBILE_SET_MOTION_SETTINGS_REQ = 239;
		public const UInt16 ID_MOBILE_SET_MOTION_SETTINGS_RESP = 240;
		public const UInt16 ID_MOBILE_CAPTURED_FILES_INFO_REQ2 = 241;

		public const UInt16 ID_CAM_ID_REPORT = 300; // Media Server <--- Grabber.
													// sent by grabber to Media Serves as first message and send
													// when grabber status is changed 
													// (sent when MessageFromCli.proc_info & MessageFromCli.MEDIA_DATA_SEND return to 0 after been 1)

		public const UInt16 ID_CAM_CONNECTION_REQUEST = 301; // Server  ---> Media Server. Server notify Media Server to connect to Camera
		public const UInt16 ID_CAM_CONNECTION_RESPONSE = 302; // Server <---  Media Server. Media Server notify Server on status of conncetion to camera (success/fail)
		public const UInt16 ID_PAUSE_BROADCAST = 303; // Server  ---> Media Server
		public const UInt16 ID_RESUME_BROADCAST = 304; // Server  ---> Media Server


		/// <summary>
		/// The parameterless constructor leaves this false, so a message built from bytes is only
		/// valid once a subclass DeSerialize succeeds.
		/// </summary>
		protected bool _isValid = false;
		protected UInt16 _id = 0;
		protected Common.eOriginatorType _originatorType = 0;


		public NetMessage(UInt16 id, Common.eOriginatorType originatorType)
		{
			_originatorType = originatorType;
			_id = id;
			_isValid = true;
		}

		public NetMessage()
		{
		}

		public Common.eOriginatorType OriginatorType
		{
			get
			{
				return this._originatorType;
			}
		}

		public UInt16 ID
		{
			get
			{
				return this._id;
			}
		}

		public bool IsValid
		{
			get
			{
				return this._isValid;
			}
		}

		/// <summary>
		/// Returns the offset where the body starts, which is always 3, or -1 if the buffer is null
		/// or shorter than the header. The id is read with BitConverter, so byte order follows the
		/// host; for example, on a little-endian host id 89 is read from bytes 0x59 0x00.
		/// </summary>
		protected virtual int DeSerialize(Common.eSerializationVersion version, byte[] msg)
		{
			if (msg == null || msg.Length < (LENGTH_ID + LENGTH_CLIENT_TYPE))
			{
				return -1;
			}

			int idx = 0;

			_id = BitConverter.ToUInt16(msg, idx);
			idx += LENGTH_ID;

			_originatorType = (Common.eOriginatorType)msg[idx];
			idx += LENGTH_CLIENT_TYPE;
			return idx;
		}

		/// <summary>
		/// Writes only the 3-byte header. The version argument is ignored here, so every version
		/// produces the same header.
		/// </summary>
		public virtual byte[] Serialize(Common.eSerializationVersion version)
		{
			byte[] ret = new byte[LENGTH_ID + LENGTH_CLIENT_TYPE];
			int idx = 0;
			byte[] temp = null;

			temp = BitConverter.GetBytes(_id);
			Generic.Util.CopyArray(temp, 0, ret, idx, LENGTH_ID);
			idx += LENGTH_ID;

			ret[idx] = (byte)_originatorType;
			idx += LENGTH_CLIENT_TYPE;

			return ret;
		}

		public override string ToString()
		{
			return string.Format("id={0}:client_type={1}", _id, _originatorType);
		}

		/// <summary>
		/// Peeks at the id without building a message, for example to pick which subclass should
		/// parse the buffer. Returns 0 for a null or too-short buffer, and no id constant uses 0.
		/// </summary>
		public static UInt16 ExtractID(byte[] msg)
		{
			if (msg == null || msg.Length < (LENGTH_ID + LENGTH_CLIENT_TYPE))
			{
				return 0;
			}

			return BitConverter.ToUInt16(msg, 0);
		}

		/// <summary>
		/// The originator type is the last header byte, at offset 3 - 1 = 2. Returns 0 when the
		/// buffer is too short.
		/// </summary>
		public static Common.eOriginatorType ExtractClientType(byte[] msg)
		{
			if (msg == null || msg.Length < (LENGTH_ID + LENGTH_CLIENT_TYPE))
			{
				return 0;
			}

			return (Common.eOriginatorType)msg[(LENGTH_ID + LENGTH_CLIENT_TYPE) - 1];
		}
	}
}

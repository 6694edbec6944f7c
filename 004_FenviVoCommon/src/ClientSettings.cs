using System;
using System.Drawing;
using System.Collections;

namespace FenviVo.Common
{
	/// <summary>
	/// Holds service settings read from the node names below. Every property is read-only, so
	/// values can only be set in this class or a subclass.
	/// </summary>
	public class ClientSettings
	{
		// CLIENT SETTINGS URL
		
		protected static readonly string URL = string.Format("http://portal.example/sys/client_settings.xml?client={0}&user=", 1);
		
		// PRIVATE MEMBERS
		
		protected const string NODE_SETTINGS 						= "settings";
		/// <summary>
		/// Each constant names an XML element in the settings document; renaming one changes which
		/// element is read.
		/// </summary>
		protected const string NODE_LOG_LEVEL						= "log_level";
		protected const string NODE_DIRECT_BROADCAST 		        = "direct_broadcast";
		protected const string NODE_SIGNALING_CHANNEL 		        = "signaling_transport";
		protected const string NODE_PING_FREQ				        = "ping_freq";
		protected const string NODE_SERVER_ABSENCE_TIMEOUT 	        = "server_absence_timeout";
		protected const string NODE_SUPPORT_EMAIL 			        = "support_email";
		protected const string NODE_HELP_URL				        = "help_url";
		protected const string NODE_RECHARGE_URL			        = "recharge_url";
		protected const string NODE_CAM_CONTROL_URL			        = "cam_control_url";
		protected const string NODE_LATEST_GRABBER 			        = "latest_grabber";
        protected const string NODE_LATEST_GRABBER_VERSION          = "latest_grabber_version";
		protected const string NODE_LATEST_REMOTE_ACCESS 	        = "latest_remote_access";
		protected const string NODE_CONN_TESTER 			        = "conn_tester";
		protected const string NODE_CONN_TIMEOUT_MS 		        = "conn_timeout_ms";
		protected const string NODE_SIGNALING_PORT			        = "signaling_port";
		protected const string NODE_MEDIA_BASE_PORT			        = "media_base_port";
		protected const string NODE_STREAM_FRAME 			        = "stream_frame";
		protected const string NODE_PREVIEW_FRAME 			        = "preview_frame";		
		protected const string NODE_AUIDIO_FRAME			        = "audio_frame";		
		protected const string NODE_UPDATE_INTERVAL 		        = "update_interval";
		/// <summary>
		/// The size, width, height, duration and codec names are child elements shared by several
		/// frame sections.
		/// </summary>
		protected const string NODE_SIZE 					        = "size";
		protected const string NODE_WIDTH 					        = "width";
		protected const string NODE_HEIGHT 					        = "height";
		protected const string NODE_DURATION				        = "duration";
		protected const string NODE_CODEC				            = "codec";
        protected const string NODE_MOTION_DETECTION                = "motion_detection";
        protected const string NODE_SERVICE_LEVEL                   = "service_level";
        protected const string NODE_LEVEL                           = "level";
        protected const string NODE_LOG                             = "log";
        protected const string NODE_URL                             = "url";
        protected const string NODE_CLIENT                          = "client";

		protected string _url;
		protected int _serverAbsenceTimeout;
		protected int _pingFreq;
        protected string _supportEmail;
        /// <summary>
        /// Starts empty rather than null, unlike the other URLs, which stay null until set.
        /// </summary>
        protected string _helpUrl = "";
        protected string _rechargeUrl;
        protected string _camControlUrl;
        protected string _connTesterUrl;
        protected Version _latestGrabberVersion;
		protected string _latestGrabber;
		protected string _latestRemoteAccess;

		protected bool _directBroadcast;
		protected eTransport _signalingChannel;
		protected int _signalingPort;
		protected int _mediaBasePort;
		protected int _connTimeout;
		
		protected Size _streamFrameSize;
		protected Size _previewFrameSize;
		protected int _previewUpdateInterval;
		
		protected ulong _logLevel;
		
		protected int _audioFrameDuration;
		protected eFrameFormat _audioFrameCodec;
		
		/// <summary>
		/// Untyped list; its item type is set by the code that fills it.
		/// </summary>
		protected ArrayList _motionDetectionServiceLevels;
        /// <summary>
        /// Stays null and web logging stays off unless the settings supply them.
        /// </summary>
        protected string _logUrl = null;
        protected bool _webLogOn = false;
		
		// PUBLIC PROPERTIES
		
		public int ServerAbsenceTimeout
		{
			get
			{
				return _serverAbsenceTimeout;
			}
		}

		public int PingFreq
		{
			get
			{
				return _pingFreq;
			}
		}
		
        public string SupportEmail
		{
			get
			{
                return _supportEmail;
			}
		}
		
        public string HelpUrl
		{
			get
			{
                return _helpUrl;
			}
		}
		
        public string RechargeUrl
		{
			get
			{
                return _rechargeUrl;
			}
		}
		
        public string CamControlUrl
		{
			get
			{
                return _camControlUrl;
			}
		}

		public string ConnTesterUrl
		{
			get
			{
                return _connTesterUrl;
			}
		}
		
		public string LatestGrabber
		{
			get
			{
				return _latestGrabber;
			}
		}

        public Version LatestGrabberVersion
        {
            get
            {
                return _latestGrabberVersion;
            }
        }

		public string LatestRemoteAccess
		{
			get
			{
				return _latestRemoteAccess;
			}
		}

		public eTransport SignalingChannel
		{
			get
			{
				return _signalingChannel;
			}
		}

		public int SignalingPort
		{
			get
			{
				return _signalingPort;
			}
		}

		public int MediaBasePort
		{
			get
			{
				return _mediaBasePort;
			}
		}

		public int ConnTimeout
		{
			get
			{
				return _connTimeout;
			}
		}

		public bool DirectBroadcast
		{
			get
			{
				return _directBroadcast;
			}
		}
		
		public Size StreamFrameSize
		{
			get
			{
				return _streamFrameSize;
			}
		}

		public Size PreviewFrameSize
		{
			get
			{
				return _previewFrameSize;
			}
		}

		public int PreviewUpdateInterval
		{
			get
			{
				return _previewUpdateInterval;
			}
		}
		
		public ulong LogLevel
		{
			get
			{
				return _logLevel;
			}
		}

		public int AudioFrameDuration
		{
			get
			{
				return _audioFrameDuration;
			}
		}

		public eFrameFormat AudioFrameCodec
		{
			get
			{
				return _audioFrameCodec;
			}
		}

		/// <summary>
		/// Returns the stored list itself, so changes made by a caller are seen by every other
		/// reader.
		/// </summary>
		public ArrayList MotionDetectionServiceLevels
		{
			get 
			{
				return _motionDetectionServiceLevels;
			}
		}
        public bool WebLog
        {
            get
            {
                return _webLogOn;
            }
        }
		public string LogUrl
		{
			get
			{
				return _logUrl;
			}
		}
	}	
}

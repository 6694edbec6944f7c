/*
 * Fetches a client settings XML document once per instance and exposes its values through
 * read-only properties. The constructor first resets every field in SetDefaults, then builds the
 * address from a base url plus the login, then runs Load. Load reads each setting with the current
 * default as the fallback, and ParseEnum and ReadSize handle enum text and frame sizes. If
 * anything in Load throws, SetDefaults runs again, so an instance holds either the loaded values
 * or the complete defaults.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Xml;
using FenviVo.Generic;

namespace FenviVo.Common
{
	public class ClientSettings
	{
		// CLIENT SETTINGS URL
		
		protected static readonly string URL = string.Format("http://portal.example/sys/client_settings.xml?client={0}&user=", 1);
		
		// PRIVATE MEMBERS
		
		protected const string NODE_SETTINGS 						= "settings";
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
		protected const string NODE_AUDIO_FRAME			        = "audio_frame";		
		protected const string NODE_UPDATE_INTERVAL 		        = "update_interval";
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
		
		protected ArrayList _motionDetectionServiceLevels;
        protected string _logUrl = null;
        protected bool _webLogOn = false;
		
		// CONSTRUCTION
		
		/// <summary>
		/// Loads the settings document at url + login (an empty url means URL). The document:
		/// settings/{log_level, direct_broadcast, signaling_transport, signaling_port, ping_freq,
		/// server_absence_timeout, support_email, help_url, recharge_url, cam_control_url,
		/// latest_grabber, latest_grabber_version, latest_remote_access, conn_tester,
		/// conn_timeout_ms, media_base_port}, settings/stream_frame/size/{width, height},
		/// settings/preview_frame/size/{width, height}, settings/preview_frame/update_interval,
		/// settings/audio_frame/{duration, codec}, settings/motion_detection/service_level/level
		/// (one UserInfo.eServiceType each) and settings/log/{url, client} (client: web log on).
		/// Times are in milliseconds; enums by name or number. An unreachable or bad document
		/// leaves the defaults and is logged.
		/// </summary>
		public ClientSettings(string url, string login)
		{
			SetDefaults();
			
			// The login is appended unescaped, so the base url must end where the login belongs,
			// as URL does with its trailing user= parameter. A null or empty url selects URL.
			_url = ((url != null && !url.Equals("")) ? url : URL) + login;
			
			Load();
		}
		
		/// <summary>
		/// This method must assign every field that Load writes, because Load calls it again from
		/// its catch block to undo a partial read. A field left out here would keep a value from
		/// the failed document.
		/// </summary>
		protected void SetDefaults()
		{
			// Defaults include ping every 10000 ms, server absence timeout 30000 ms, connection
			// timeout 5000 ms, preview update every 5000 ms, 20 ms audio frames, signaling over
			// TCP on port 15001, and media base port 16000.
			_logLevel = 1;
			_directBroadcast = false;
			_signalingChannel = eTransport.tcp;
			_signalingPort = 15001;
			_pingFreq = 10000;
			_serverAbsenceTimeout = 30000;
			_supportEmail = "";
			_helpUrl = "";
			_rechargeUrl = "";
			_camControlUrl = "";
			_latestGrabber = "";
			_latestGrabberVersion = new Version(0, 0, 0, 0);
			_latestRemoteAccess = "";
			_connTesterUrl = "";
			_connTimeout = 5000;
			_mediaBasePort = 16000;
			_streamFrameSize = new Size(320, 240);
			_previewFrameSize = new Size(160, 120);
			_previewUpdateInterval = 5000;
			_audioFrameDuration = 20;
			_audioFrameCodec = eFrameFormat.g711;
			// A fresh list is created each time, so the reset after a failed Load drops any levels
			// added before the failure.
			_motionDetectionServiceLevels = new ArrayList();
			_logUrl = null;
			_webLogOn = false;
		}
		
		protected bool Load()
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				// XmlDocument.Load takes the url itself, so a web address or a file path both
				// work. Clearing the resolver keeps references inside the document from being
				// fetched.
				doc.XmlResolver = null;
				doc.Load(_url);
				
				// Every lookup below is relative to this settings element.
				XmlNode settings = Util.GetXmlNode(doc, NODE_SETTINGS);
				
				ulong logLevel;
				// log_level is parsed separately, so text that is not an unsigned number keeps the
				// current level instead of throwing.
				if (ulong.TryParse(Util.GetXmlNodeData(settings, NODE_LOG_LEVEL).Trim(), out logLevel))
					_logLevel = logLevel;
				// Each typed lookup passes the field's current default as its fallback.
				_directBroadcast = Util.GetXmlNodeData(settings, NODE_DIRECT_BROADCAST, _directBroadcast);
				_signalingChannel = (eTransport)ParseEnum(typeof(eTransport), Util.GetXmlNodeData(settings, NODE_SIGNALING_CHANNEL), _signalingChannel);
				_signalingPort = Util.GetXmlNodeData(settings, NODE_SIGNALING_PORT, _signalingPort);
				_pingFreq = Util.GetXmlNodeData(settings, NODE_PING_FREQ, _pingFreq);
				_serverAbsenceTimeout = Util.GetXmlNodeData(settings, NODE_SERVER_ABSENCE_TIMEOUT, _serverAbsenceTimeout);
				_supportEmail = Util.GetXmlNodeData(settings, NODE_SUPPORT_EMAIL, _supportEmail);
				_helpUrl = Util.GetXmlNodeData(settings, NODE_HELP_URL, _helpUrl);
				_rechargeUrl = Util.GetXmlNodeData(settings, NODE_RECHARGE_URL, _rechargeUrl);
				_camControlUrl = Util.GetXmlNodeData(settings, NODE_CAM_CONTROL_URL, _camControlUrl);
				_latestGrabber = Util.GetXmlNodeData(settings, NODE_LATEST_GRABBER, _latestGrabber);
				// An empty version keeps the default. Non-empty text that Version cannot parse,
				// such as "1.x", throws and resets all settings.
				string version = Util.GetXmlNodeData(settings, NODE_LATEST_GRABBER_VERSION).Trim();
				if (version.Length > 0)
					_latestGrabberVersion = new Version(version);
				_latestRemoteAccess = Util.GetXmlNodeData(settings, NODE_LATEST_REMOTE_ACCESS, _latestRemoteAccess);
				_connTesterUrl = Util.GetXmlNodeData(settings, NODE_CONN_TESTER, _connTesterUrl);
				_connTimeout = Util.GetXmlNodeData(settings, NODE_CONN_TIMEOUT_MS, _connTimeout);
				_mediaBasePort = Util.GetXmlNodeData(settings, NODE_MEDIA_BASE_PORT, _mediaBasePort);
				
				_streamFrameSize = ReadSize(settings, NODE_STREAM_FRAME, _streamFrameSize);
				_previewFrameSize = ReadSize(settings, NODE_PREVIEW_FRAME, _previewFrameSize);
				// The update interval sits beside size under preview_frame and is addressed by a
				// path relative to settings.
				_previewUpdateInterval = Util.GetXmlNodeData(settings, NODE_PREVIEW_FRAME + "/" + NODE_UPDATE_INTERVAL, _previewUpdateInterval);
				
				_audioFrameDuration = Util.GetXmlNodeData(settings, NODE_AUDIO_FRAME + "/" + NODE_DURATION, _audioFrameDuration);
				_audioFrameCodec = (eFrameFormat)ParseEnum(typeof(eFrameFormat), Util.GetXmlNodeData(settings, NODE_AUDIO_FRAME + "/" + NODE_CODEC), _audioFrameCodec);
				
				// Each level element adds one entry, so duplicates are kept in document order.
				// Parsing ignores case, and a name that matches no member throws and resets all
				// settings.
				foreach (XmlNode n in settings.SelectNodes(NODE_MOTION_DETECTION + "/" + NODE_SERVICE_LEVEL + "/" + NODE_LEVEL))
				{
					_motionDetectionServiceLevels.Add((UserInfo.eServiceType)Enum.Parse(typeof(UserInfo.eServiceType), n.InnerText.Trim(), true));
				}
				
				string logUrl = Util.GetXmlNodeData(settings, NODE_LOG + "/" + NODE_URL);
				// Only a non-empty url replaces the null default, so LogUrl is null whenever the
				// document gives none.
				if (logUrl.Length > 0)
					_logUrl = logUrl;
				_webLogOn = Util.GetXmlNodeData(settings, NODE_LOG + "/" + NODE_CLIENT, _webLogOn);
				
				Logger.WriteLog(string.Format("Client settings loaded from {0}", _url), Logger.LogLevel.INFO);
				
				return true;
			}
			catch (Exception e)
			{
				// A bad document leaves every default, not a mix.
				SetDefaults();
				Logger.WriteLog(e.Message, Logger.LogLevel.ERROR);
				Logger.WriteLog(e.StackTrace, Logger.LogLevel.ERROR);
			}
			
			return false;
		}
		
		/// <summary>
		/// An enum member by name or number; def when the text is empty.
		/// </summary>
		protected static object ParseEnum(Type type, string text, object def)
		{
			// Enum.Parse ignores case and also accepts numbers, so "TCP", "tcp" or the member's
			// numeric value all give eTransport.tcp. An unknown name throws, while an undefined
			// number still converts. A null text throws on Trim.
			text = text.Trim();
			
			return text.Length > 0 ? Enum.Parse(type, text, true) : def;
		}
		
		protected static Size ReadSize(XmlNode settings, string frame, Size def)
		{
			// Width and height fall back separately: a stream_frame giving only width 640 yields
			// 640 x 240 against the default 320 x 240.
			return new Size(Util.GetXmlNodeData(settings, frame + "/" + NODE_SIZE + "/" + NODE_WIDTH, def.Width),
				Util.GetXmlNodeData(settings, frame + "/" + NODE_SIZE + "/" + NODE_HEIGHT, def.Height));
		}
		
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
		
		/// <summary>
		/// Stays 1 unless log_level held an unsigned number.
		/// </summary>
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
		/// Returns the list itself rather than a copy, so changes made by a caller appear in every
		/// later read.
		/// </summary>
		public ArrayList MotionDetectionServiceLevels
		{
			get 
			{
				return _motionDetectionServiceLevels;
			}
		}
        /// <summary>
        /// False unless log/client in the document parses as true.
        /// </summary>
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

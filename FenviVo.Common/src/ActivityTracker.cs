/*
 * Sends activity events to a web endpoint from one background thread. A caller builds an
 * ActivityEvent subclass and passes it, with a URL, to the static Log. Log creates the shared
 * tracker on first use and queues a LoggerThreadMessage. The worker thread dequeues each message,
 * turns the event's Serialize table into a form-encoded body and POSTs it. Each subclass adds its
 * own keys to the base table. Cleanup queues a quit message, waits for the worker to end and drops
 * the instance, so a later Log starts a new thread.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Net;
using System.Text;
using FenviVo.Threading;
using FenviVo.Generic;

namespace FenviVo.Common
{
	///////////////////////////////////////////////////////////////////
	public class ActivityTracker
	{
		/// <summary>
		/// The one shared instance: Log creates it and Cleanup sets it back to null.
		/// </summary>
		private static ActivityTracker	_this = null;
		/// <summary>
		/// Background thread that runs LoggerThreadProc and does every HTTP post, so callers of Log
		/// never wait on the network.
		/// </summary>
		private System.Threading.Thread	_worker = null;
		/// <summary>
		/// Message queue bound to _worker; it is the only channel from Log and Cleanup to the
		/// thread.
		/// </summary>
		private ThreadQueue				_queue = null;

		///////////////////////////////////////////////////////////////////
		private ActivityTracker()
		{
			// The queue is created with the thread before Start, so it exists by the time
			// LoggerThreadProc first calls Dequeue.
			_worker = new System.Threading.Thread(new System.Threading.ThreadStart(LoggerThreadProc));
			_worker.Priority = System.Threading.ThreadPriority.BelowNormal;
			_queue = new ThreadQueue(_worker);
			_worker.Start();
		}

		///////////////////////////////////////////////////////////////////
		private void LoggerThreadProc()
		{
			ThreadMessage msg;

			// Runs for as long as Dequeue returns true; each message is handled in turn, so posts
			// go out one at a time in the order they were queued.
			while (_queue.Dequeue(out msg))
			{
				switch (msg.ID)
				{
				// Only TM_LOG does work here; any other ID, such as the TM_QUIT sent by Cleanup,
				// matches no case and posts nothing.
				case LoggerThreadMessage.TM_LOG:
					try
					{
						string url = ((LoggerThreadMessage)msg).Url;
						ActivityEvent ev = ((LoggerThreadMessage)msg).Event;

						// create POST data
						if (url.Length > 0 && url.StartsWith("http"))
						{
							string postData = "";
							// The table holds the five base keys plus the subclass's keys; pairs
							// come out in Hashtable enumeration order, which is not the order they
							// were added.
							Hashtable data = ev.Serialize();

							foreach (string key in data.Keys)
							{
								if (postData.Length > 0)
									postData += "&";
								// Values are turned into text with the invariant culture and then
								// URL-encoded; for example user "bob" and cam "front door" give
								// "user=bob&cam=front+door", a fee of 9.5 is always "9.5", and a
								// null producer_ep becomes an empty value.
								postData += String.Format("{0}={1}", key, WebUtility.UrlEncode(Convert.ToString(data[key], CultureInfo.InvariantCulture)));
							}

							using (WebClient request = new WebClient())
							{
								request.Headers.Add("Content-Type","application/x-www-form-urlencoded; charset=UTF-8");
								// Blocks the worker until the server replies; a network or HTTP
								// error throws, is logged by the catch below, and the loop moves
								// on to the next message.
								request.UploadData(url, "POST", Encoding.UTF8.GetBytes(postData));
							}
						}
					}
					catch (Exception x) { Logger.WriteLog(x.Message, Logger.LogLevel.ERROR); Logger.WriteLog(x.StackTrace, Logger.LogLevel.ERROR); }
					break;
				}
			}
		}

		///////////////////////////////////////////////////////////////////
		public static void Log(string url, ActivityEvent ev)
		{
			// Lazy creation: the first Log call creates the thread, and the first Log after
			// Cleanup creates a new one.
			if (_this == null)
				_this = new ActivityTracker();

			_this._queue.Enqueue(new LoggerThreadMessage(LoggerThreadMessage.TM_LOG, url, ev));
		}

		///////////////////////////////////////////////////////////////////
		public static void Cleanup()
		{
			if (_this != null)
			{
				// Queue the quit message first, then Join, so the thread still works through any
				// events queued before it and ends before the instance is cleared.
				_this._queue.Enqueue(new LoggerThreadMessage(ThreadMessage.TM_QUIT));
				_this._worker.Join();
				_this = null;
			}
		}
	}

	///////////////////////////////////////////////////////////////////
	internal class LoggerThreadMessage : ThreadMessage
	{
		/// <summary>
		/// Message ID for a log request; LoggerThreadProc switches on it.
		/// </summary>
		public const uint TM_LOG	= 1001;

		private string				_url = "";
		private ActivityEvent		_event = null;
		
		/// <summary>
		/// Takes only an ID, with an empty URL and no event; Cleanup uses it for the quit message.
		/// </summary>
		public LoggerThreadMessage(uint id) : base(id)
		{}

		public LoggerThreadMessage(uint id, string url, ActivityEvent ev) : base(id)
		{
			_url = url;
			_event = ev;
		}

		public string Url
		{
			get { return _url; }
		}

		public ActivityEvent Event
		{
			get { return _event; }
		}
	}

	///////////////////////////////////////////////////////////////////
	public abstract class ActivityEvent
	{
		/// <summary>
		/// Serialize sends these as integers by position: generic is 0, login 2, cam_started 4,
		/// low_balance 23. Inserting or reordering members changes the numbers the receiving end
		/// sees.
		/// </summary>
		public enum eType
		{
			generic,
			registration,
			login,
			logout,
			cam_started,
			cam_stopped,
			start_capture,
			stop_capture,
			retrieve_archive,
			start_playback,
			pause_playback,
			stop_playback,
			transaction_committed,
			snapshot,
			viewer_started,
			viewer_stopped,
			server_started,
			server_stopped,
			critical_error,
			cam_published,
			account_status_changed,
			motion_detected,
			sms_notifications_acquired,
			low_balance
		}

		/// <summary>
		/// A new identifier for each event, in upper-case hex with hyphens, created when the object
		/// is built.
		/// </summary>
		protected string					_id = Guid.NewGuid().ToString().ToUpper();
		protected eType						_type = eType.generic;
		protected eOriginatorType			_producerType = eOriginatorType.undefined;
		protected IPEndPoint				_producerEP = null;
		protected string					_user = "";

		protected ActivityEvent(eType type, eOriginatorType producerType, IPEndPoint producerEP, string user)
		{
			_type = type;
			_producerType = producerType;
			_producerEP = producerEP;
			// Logins are always sent in lower case, so "Bob" and "bob" report the same user; a
			// null user throws here.
			_user = user.ToLower();
		}

		/// <summary>
		/// Builds the base key/value table; overrides call this first and then Add their own keys,
		/// so no subclass key may repeat "id", "type", "producer_type", "producer_ep" or "user", or
		/// Hashtable.Add throws.
		/// </summary>
		public virtual Hashtable Serialize()
		{
			Hashtable ht = new Hashtable();

			ht.Add("id", _id);
			ht.Add("type", (int)_type);
			ht.Add("producer_type", (int)_producerType);
			// The endpoint object itself is stored, not its text; the worker converts it to text
			// when it builds the body.
			ht.Add("producer_ep", _producerEP);
			ht.Add("user", _user);

			return ht;
		}
	}

	///////////////////////////////////////////////////////////////////
	public class RegistrationEvent : ActivityEvent
	{
		protected string					_country = "";
		protected int						_online = 0;
		protected int						_total = 0;

		public RegistrationEvent(eOriginatorType producerType, IPEndPoint producerEP, string user, string country, int online, int total) : base(eType.registration, producerType, producerEP, user)
		{
			_country = country;
			_online = online;
			_total = total;
		}

		/// <summary>
		/// Adds registration details; online and total are sent as plain integers.
		/// </summary>
		public override Hashtable Serialize()
		{
			Hashtable ht = base.Serialize();

			ht.Add("country", _country);
			ht.Add("online", _online);
			ht.Add("total", _total);

			return ht;
		}
	}

	///////////////////////////////////////////////////////////////////
	public class LoginEvent : ActivityEvent
	{
		public LoginEvent(eOriginatorType producerType, IPEndPoint producerEP, string user) : base(eType.login, producerType, producerEP, user)
		{}
	}

	///////////////////////////////////////////////////////////////////
	public class LogoutEvent : ActivityEvent
	{
		public LogoutEvent(eOriginatorType producerType, IPEndPoint producerEP, string user) : base(eType.logout, producerType, producerEP, user)
		{}
	}

	///////////////////////////////////////////////////////////////////
	public class CamStartedEvent : ActivityEvent
	{
		protected string					_cam = "";
		protected eActivationType			_activationType = eActivationType.local;
		protected string					_publishPoint = "";
		protected bool						_public = false;

		/// <summary>
		/// Activation type is sent as its integer value and publik as the invariant text "True" or
		/// "False".
		/// </summary>
		public CamStartedEvent(eOriginatorType producerType, IPEndPoint producerEP, string user, string cam, eActivationType activationType, string publishPoint, bool publik) : base(eType.cam_started, producerType, producerEP, user)
		{
			_cam = cam;
			_activationType = activationType;
			_publishPoint = publishPoint;
			_public = publik;
		}

		public override Hashtable Serialize()
		{
			Hashtable ht = base.Serialize();

			ht.Add("cam", _cam);
			ht.Add("act_type", (int)_activationType);
			ht.Add("pub_point", _publishPoint);
			ht.Add("public", _public);

			return ht;
		}
	}

	///////////////////////////////////////////////////////////////////
	public class CamStoppedEvent : ActivityEvent
	{
		protected string					_cam = "";

		public CamStoppedEvent(eOriginatorType producerType, IPEndPoint producerEP, string user, string cam) : base(eType.cam_stopped, producerType, producerEP, user)
		{
			_cam = cam;
		}

		public override Hashtable Serialize()
		{
			Hashtable ht = base.Serialize();

			ht.Add("cam", _cam);

			return ht;
		}
	}

	///////////////////////////////////////////////////////////////////
	public class StartCaptureEvent : ActivityEvent
	{
		protected string					_cam = "";

		public StartCaptureEvent(eOriginatorType producerType, IPEndPoint producerEP, string user, string cam) : base(eType.start_capture, producerType, producerEP, user)
		{
			_cam = cam;
		}

		public override Hashtable Serialize()
		{
			Hashtable ht = base.Serialize();

			ht.Add("cam", _cam);

			return ht;
		}
	}

	///////////////////////////////////////////////////////////////////
	public class StopCaptureEvent : ActivityEvent
	{
		protected string					_cam = "";

		public StopCaptureEvent(eOriginatorType producerType, IPEndPoint producerEP, string user, string cam) : base(eType.stop_capture, producerType, producerEP, user)
		{
			_cam = cam;
		}

		public override Hashtable Serialize()
		{
			Hashtable ht = base.Serialize();

			ht.Add("cam", _cam);

			return ht;
		}
	}

	///////////////////////////////////////////////////////////////////
	public class StartPlaybackEvent : ActivityEvent
	{
		protected string					_file = "";

		public StartPlaybackEvent(eOriginatorType producerType, IPEndPoint producerEP, string user, string file) : base(eType.start_playback, producerType, producerEP, user)
		{
			_file = file;
		}

		public override Hashtable Serialize()
		{
			Hashtable ht = base.Serialize();

			ht.Add("file", _file);

			return ht;
		}
	}

	///////////////////////////////////////////////////////////////////
	public class PausePlaybackEvent : ActivityEvent
	{
		protected string					_file = "";

		public PausePlaybackEvent(eOriginatorType producerType, IPEndPoint producerEP, string user, string file) : base(eType.pause_playback, producerType, producerEP, user)
		{
			_file = file;
		}

		public override Hashtable Serialize()
		{
			Hashtable ht = base.Serialize();

			ht.Add("file", _file);

			return ht;
		}
	}

	///////////////////////////////////////////////////////////////////
	public class StopPlaybackEvent : ActivityEvent
	{
		protected string					_file = "";

		public StopPlaybackEvent(eOriginatorType producerType, IPEndPoint producerEP, string user, string file) : base(eType.stop_playback, producerType, producerEP, user)
		{
			_file = file;
		}

		public override Hashtable Serialize()
		{
			Hashtable ht = base.Serialize();

			ht.Add("file", _file);

			return ht;
		}
	}

	///////////////////////////////////////////////////////////////////
	public class RetrieveArchiveEvent : ActivityEvent
	{
		public RetrieveArchiveEvent(eOriginatorType producerType, IPEndPoint producerEP, string user) : base(eType.retrieve_archive, producerType, producerEP, user)
		{}
	}

	///////////////////////////////////////////////////////////////////
	public class TransactionCommittedEvent : ActivityEvent
	{
		protected UserInfo.eServiceType				_service = UserInfo.eServiceType.basic;
		protected int								_period = 0;
		protected double							_fee = 0.0;

		public TransactionCommittedEvent(eOriginatorType producerType, IPEndPoint producerEP, string user, 
		                                 UserInfo.eServiceType service, 
		                                 int period, 
		                                 double fee) : base(eType.transaction_committed, producerType, producerEP, user)
		{
			_service = service;
			_period = period;
			_fee = fee;
		}

		/// <summary>
		/// Service type goes out as its integer value; fee is a double and is formatted with the
		/// invariant culture by the worker.
		/// </summary>
		public override Hashtable Serialize()
		{
			Hashtable ht = base.Serialize();

			ht.Add("service", (int)_service);
			ht.Add("period", _period);
			ht.Add("fee", _fee);

			return ht;
		}
	}


	///////////////////////////////////////////////////////////////////
	public class SnapshotEvent : ActivityEvent
	{
		protected int						_broadcasterClients = 0;
		protected int						_mobileClients = 0;
		protected int						_webClients = 0;
		protected int						_totalCams = 0;
		protected int						_onlineCams = 0;
		protected int						_publicCams = 0;
		protected int						_capturingCams = 0;
		protected int						_inQueueSize = 0;
		protected int						_inQueueProcRate = 0;
		protected int						_activeClientHandlerCount = 0;
		protected int						_uploadRate = 0;
		protected int						_downloadRate = 0;
		protected int						_tcpServerThreads = 0;

		/// <summary>
		/// Holds a set of counters in one event; each is sent under a short key that differs from
		/// its field name, for example _inQueueSize as "queue_size".
		/// </summary>
		public SnapshotEvent(eOriginatorType producerType, IPEndPoint producerEP, string user, 
		                     int broadcasterClients, 
		                     int mobileClients, 
		                     int webClients, 
		                     int totalCams, 
		                     int onlineCams, 
		                     int publicCams, 
		                     int capturingCams,
		                     int inQueueSize, 
		                     int inQueueProcRate, 
		                     int activeClientHandlerCount,
		                     int uploadRate, 
		                     int downloadRate,
		                     int tcpServerThreads) : base(eType.snapshot, producerType, producerEP, user)
		{
			_broadcasterClients = broadcasterClients;
			_mobileClients = mobileClients;
			_webClients = webClients;
			_totalCams = totalCams;
			_onlineCams = onlineCams;
			_publicCams = publicCams;
			_capturingCams = capturingCams;
			_inQueueSize = inQueueSize;
			_inQueueProcRate = inQueueProcRate;
			_activeClientHandlerCount = activeClientHandlerCount;
			_uploadRate = uploadRate;
			_downloadRate = downloadRate;
            _tcpServerThreads = tcpServerThreads;
		}

		public override Hashtable Serialize()
		{
			Hashtable ht = base.Serialize();

			ht.Add("broadcaster_clients", _broadcasterClients);
			ht.Add("mobile_clients", _mobileClients);
			ht.Add("web_clients", _webClients);
			ht.Add("total_cams", _totalCams);
			ht.Add("online_cams", _onlineCams);
			ht.Add("public_cams", _publicCams);
			ht.Add("capturing_cams", _capturingCams);
			ht.Add("queue_size", _inQueueSize);
			ht.Add("queue_proc_rate", _inQueueProcRate);
			ht.Add("client_handlers", _activeClientHandlerCount);
			ht.Add("upload_rate", _uploadRate);
			ht.Add("download_rate", _downloadRate);
			ht.Add("tcp_threads", _tcpServerThreads);

			return ht;
		}
	}

	///////////////////////////////////////////////////////////////////
	public class ServerStartedEvent : ActivityEvent
	{
		protected long						_startupDuration = 0;

		/// <summary>
		/// Reports how long the server took to start, sent unchanged as a long.
		/// </summary>
		public ServerStartedEvent(eOriginatorType producerType, IPEndPoint producerEP, string user, long startupDuration) : base(eType.server_started, producerType, producerEP, user)
		{
			_startupDuration = startupDuration;
		}

		public override Hashtable Serialize()
		{
			Hashtable ht = base.Serialize();

			ht.Add("startup_duration", _startupDuration);

			return ht;
		}
	}

	///////////////////////////////////////////////////////////////////
	public class ServerStoppedEvent : ActivityEvent
	{
		public ServerStoppedEvent(eOriginatorType producerType, IPEndPoint producerEP, string user) : base(eType.server_stopped, producerType, producerEP, user)
		{}
	}

	///////////////////////////////////////////////////////////////////
	public class CriticalErrorEvent : ActivityEvent
	{
		protected string					_category = "";
		protected string					_description = "";

		public CriticalErrorEvent(eOriginatorType producerType, IPEndPoint producerEP, string user, string category, string description) : base(eType.critical_error, producerType, producerEP, user)
		{
			_category = category;
			_description = description;
		}
		public override Hashtable Serialize()
		{
			Hashtable ht = base.Serialize();

			ht.Add("category", _category);
			ht.Add("description", _description);

			return ht;
		}
	}

	///////////////////////////////////////////////////////////////////
	public class CamPublishedEvent : ActivityEvent
	{
		protected string					_cam = "";

		public CamPublishedEvent(eOriginatorType producerType, IPEndPoint producerEP, string user, string cam) : base(eType.cam_published, producerType, producerEP, user)
		{
			_cam = cam;
		}

		public override Hashtable Serialize()
		{
			Hashtable ht = base.Serialize();

			ht.Add("cam", _cam);

			return ht;
		}
	}

	///////////////////////////////////////////////////////////////////
	public class AccountStatusChangedEvent : ActivityEvent
	{
		protected eUserAccountStatus		_status = eUserAccountStatus.sValid;

		public AccountStatusChangedEvent(eOriginatorType producerType, IPEndPoint producerEP, string user, eUserAccountStatus status) : base(eType.account_status_changed, producerType, producerEP, user)
		{
			_status = status;
		}

		/// <summary>
		/// Status is cast to byte before it is stored, so the body carries its numeric value rather
		/// than its member name.
		/// </summary>
		public override Hashtable Serialize()
		{
			Hashtable ht = base.Serialize();

			ht.Add("status", (byte)_status);

			return ht;
		}
	}

	///////////////////////////////////////////////////////////////////
	public class MotionDetectedEvent : ActivityEvent
	{
		protected string					_cam = "";
		protected string					_guid = "";
		/// <summary>
		/// The default DateTime.Now is always replaced by the constructor's time argument.
		/// </summary>
		protected DateTime					_time = DateTime.Now;
		protected byte[]					_preview = null;

		public MotionDetectedEvent(eOriginatorType producerType, IPEndPoint producerEP, string user, string cam, string guid, DateTime time, byte[] preview) : base(eType.motion_detected, producerType, producerEP, user)
		{
			_cam = cam;
			_guid = guid;
			_time = time;
			_preview = preview;
		}

		public override Hashtable Serialize()
		{
			Hashtable ht = base.Serialize();

			ht.Add("cam", _cam);
			ht.Add("guid", _guid);
			// Time goes out as the number returned by Util.DateTimeToUnixMilliseconds, not as
			// formatted date text.
			ht.Add("time", Util.DateTimeToUnixMilliseconds(_time));
			// The "preview" key is added only when preview bytes exist, so receivers must allow it
			// to be missing.
			if (_preview != null)
				ht.Add("preview", Util.ByteArray2HexString(_preview));

			return ht;
		}
	}
}

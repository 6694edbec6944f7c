/*
 * Plain data holders for a user's connection statistics. Statistics pairs a login with a list of
 * sessions. Each Session carries an id, login and logout times and a list of activations. Each
 * Activation records its type, grabber, mode, bitrate and time. The lists are exposed by
 * reference, so callers fill and read them directly.
 */
using System;
using System.Collections;
using FenviVo.Generic;

namespace FenviVo.Common
{
	/// <summary>
	/// Класс статистики подключений.
	/// </summary>
	public class Statistics {
		public class Session {
			public class Activation {
				private eActivationType	_type		= eActivationType.local;
				private eMode			_mode		= eMode.on;
				private string			_grabber	= "";
				private int				_bitrate	= 0;
				/// <summary>
				/// The constructor without a datetime argument leaves this set to the moment the
				/// object was created.
				/// </summary>
				private DateTime		_datetime	= DateTime.Now;

				public Activation(eActivationType type, string grabber, eMode mode, int bitrate)
				{ _type = type; _grabber = grabber; _mode = mode; _bitrate = bitrate; }
				public Activation(eActivationType type, string grabber, eMode mode, int bitrate, DateTime datetime)
				{ _type = type; _grabber = grabber; _mode = mode; _bitrate = bitrate; _datetime = datetime; }

				public string			Grabber	{ get { return _grabber; }	}
				public eActivationType	Type	{ get { return _type; }		}
				public eMode			Mode	{ get { return _mode; }		}
				public int				Bitrate	{ get { return _bitrate; }	}
				public DateTime			DateTime{ get { return _datetime; }	}
			}

			private ulong		_id			= 0;
			private DateTime	_login		= DateTime.Now;
			private DateTime	_logout		= DateTime.Now;
			/// <summary>
			/// The constructor does not fill this list; callers add activations through the
			/// Activations property.
			/// </summary>
			private ArrayList	_activations= new ArrayList();

			public Session(ulong id, DateTime login, DateTime logout) { _id = id; _login = login; _logout = logout; }

			public ArrayList	Activations	{ get { return _activations; } }
			public DateTime		Login		{ get { return _login; } }
			public ulong		ID			{ get { return _id; } }
			public DateTime		Logout		{ get { return _logout; } }
		}

		private string		_userLogin	= "";
		private ArrayList	_sessions	= null;

		/// <summary>
		/// Stores the list reference that is passed in, not a copy, and accepts null.
		/// </summary>
		public Statistics(string userLogin, ArrayList sessions) { _userLogin = userLogin; _sessions = sessions; }

		public ArrayList	Sessions	{ get { return _sessions; } }
		public string		UserLogin	{ get { return _userLogin; } }
	}
}

/*
 * Downloads an XML server list from a URL whose query ends with the user's login, run through
 * Util.UndecorateLogin. It turns one server type's address and port into IP endpoints. Each
 * subclass sets _server to its node name and then calls Resolve in its constructor, so
 * constructing one performs network and DNS work. Afterwards IP holds either the resolved
 * endpoints or a loopback fallback.
 */
using System;
using System.Net;
using System.Xml;
using FenviVo.Generic;

namespace FenviVo.Common
{
    /// <summary>
    /// Базовый класс для классов, непосредственно преобразующих конфигурационные файлы в объекты
    /// </summary>
    public abstract class ServerIPResolver
	{
		protected const string NODE_SERVER				= "server";
		protected const string NODE_PRESENCE			= "presence";
		protected const string NODE_DEDICATED			= "dedicated";
		protected const string NODE_MEDIA				= "media";
		protected const string NODE_MOBILE_MEDIA_BROADCASTER	= "mobile_media_broadcaster";
		protected const string NODE_MOBILE_MEDIA_CLIENT	= "mobile_media_client";
		protected const string NODE_IP					= "ip";
		protected const string NODE_ADDRESS				= "address";
		protected const string NODE_PORT				= "port";

		// url
		protected string _url = "http://service.example/sys/ip.xml?user=";
		// server type
		protected string _server = "";
		// iplist to resolve
		protected IPEndPoint[]	_ip = null;

		/// <summary>
		/// A null or empty url falls back to the default. The login is appended in both cases, so
		/// the URL passed in should end where the login belongs, for example with "?user=".
		/// </summary>
		protected ServerIPResolver(string url, string user) {
			if (url != null && !url.Equals("")) _url = url;
			_url += Util.UndecorateLogin(user);
		}
		/// <summary>
		/// Uses the default URL with the login appended.
		/// </summary>
		protected ServerIPResolver(string user) {
			_url += Util.UndecorateLogin(user);
		}

		// takes url with xml-file and resolves ip
		protected bool Resolve() {
			// The method always returns true. Failures show up only in the log and in the fallback
			// endpoint.
			bool ret = true;

			try {
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				// Fetches the document directly from _url.
				doc.Load(_url);

				// proceed <server> nodes
				XmlNode node = Util.GetXmlNode(doc, NODE_SERVER);

				// resolve ip
				IPHostEntry ipHost = Dns.GetHostByName(Util.GetXmlNodeData(node, _server + "/ip/address"));
				// Each address returned by DNS becomes one endpoint, and all of them share the
				// same configured port.
				IPAddress[] ips = ipHost.AddressList;

				// init server ip list
				_ip = new IPEndPoint[ips.Length];
				for (int i = 0; i < _ip.Length; i++) {
					// The port is read and parsed on each pass; text that is not a number makes
					// int.Parse throw, which sends control to the fallback.
					_ip[i] = new IPEndPoint(ips[i], int.Parse(Util.GetXmlNodeData(node, _server + "/ip/port")));
					Logger.WriteLog(string.Format("IP resolver {0}: resolved - {1}", _server, _ip[i] ), Logger.LogLevel.INFO);
				}
				ret = true;
			}
			catch (Exception ex) {
				Logger.WriteLog(ex.Message,			Logger.LogLevel.ERROR);
				Logger.WriteLog(ex.StackTrace,		Logger.LogLevel.ERROR);
				try { _ip = new IPEndPoint[] { new IPEndPoint(Dns.GetHostByName("127.0.0.1").AddressList[0], 1234) }; }
				catch (Exception) { }
			}

			return ret;
		}

		// return endpoint list without names resolution
		public IPEndPoint[]	IP { get { return _ip; } }
    }

	/// <summary>
	/// dedicated-сервер
	/// </summary>
	public class DedicatedServer : ServerIPResolver {
		/// <summary>
		/// _server must be set before Resolve because the lookup paths are built from it, for
		/// example "dedicated/ip/address".
		/// </summary>
		public DedicatedServer(string url, string user) : base(url, user)
			{ _server = NODE_DEDICATED; Resolve(); }
		public DedicatedServer(string user) : base(user)
			{ _server = NODE_DEDICATED; Resolve(); }
	}

	/// <summary>
	/// сервер представления
	/// </summary>
	public class PresenceServer : ServerIPResolver {
		public PresenceServer(string url, string user) : base(url, user)
			{ _server = NODE_PRESENCE; Resolve(); }
		public PresenceServer(string user) : base(user)
			{ _server = NODE_PRESENCE; Resolve(); }
	}

	/// <summary>
	/// медиа-сервер
	/// </summary>
	public class MediaServer : ServerIPResolver {
		public MediaServer(string url, string user) : base(url, user)
			{ _server = NODE_MEDIA; Resolve(); }
		public MediaServer(string user) : base(user)
			{ _server = NODE_MEDIA; Resolve(); }
	}

	/// <summary>
	/// сторона вещателя медиа-сервера мобильной связи
	/// </summary>
	public class MobileMediaServerBroadcasterSide : ServerIPResolver {
		public MobileMediaServerBroadcasterSide(string url, string user) : base(url, user)
			{ _server = NODE_MOBILE_MEDIA_BROADCASTER; Resolve(); }
		public MobileMediaServerBroadcasterSide(string user) : base(user)
			{ _server = NODE_MOBILE_MEDIA_BROADCASTER; Resolve(); }
	}

	/// <summary>
	/// сторона клиента медиа-сервера мобильной связи
	/// </summary>
	public class MobileMediaServerClientSide : ServerIPResolver {
		public MobileMediaServerClientSide(string url, string user) : base(url, user)
			{ _server = NODE_MOBILE_MEDIA_CLIENT; Resolve(); }
		public MobileMediaServerClientSide(string user) : base(user)
			{ _server = NODE_MOBILE_MEDIA_CLIENT; Resolve(); }
	}
}

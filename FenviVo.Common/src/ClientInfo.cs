/*
 * Describes one remote peer: its endpoint, originator type, login, authentication flag, version,
 * country, tag, connection times and byte counters. An instance is built from values, copied from
 * another instance, or rebuilt by the string constructor through FromXmlNode from the XML that
 * ToXmlNode writes. Setters for the endpoint, user, last-seen time, authentication, tag, country
 * and version raise Modified. Constructors and the two byte counters assign their fields without
 * raising it. Hash packs the endpoint into one ulong through IP2Hash.
 */
using System;
using System.Net;
using System.Xml;
using System.Xml.XPath;
using FenviVo.Generic;

namespace FenviVo.Common
{
	public class ClientInfo {		
		public ClientInfo(IPEndPoint ip, eOriginatorType type) {
			_ip = ip;
			_type = type;
		}
		
		public ClientInfo(IPEndPoint ip, eOriginatorType type, Authenticator auth) {
			_ip = ip;
			_type = type;
			_authenticator = auth;
		}
		
		public ClientInfo(IPEndPoint ip, eOriginatorType type, string user, Authenticator auth) {
			_ip = ip;
			_type = type;
			// The login is lowercased here, in the User setter and in the copy constructor, but
			// FromXmlNode stores the login text exactly as read.
			_user = user.ToLower();
			_authenticator = auth;
		}
		
		public ClientInfo(IPEndPoint ip, eOriginatorType type, DateTime lastSeen) {
			_ip = ip;
			_type = type;
			_lastSeen = lastSeen;
		}
			
		public ClientInfo(IPEndPoint ip, eOriginatorType type, DateTime lastSeen, string user) {
			_ip = ip;
			_type = type;
			_lastSeen = lastSeen;
			_user = user.ToLower();
		}
		
		/// <summary>
		/// The endpoint is rebuilt as a new IPEndPoint, while the tag and version objects are
		/// shared with the source. The authenticator, the byte counters and any Modified
		/// subscribers are not carried over.
		/// </summary>
		public ClientInfo(ClientInfo client) {
			if(!Equals(client)) {
				_ip = new IPEndPoint(client.IP.Address, client.IP.Port);
				_type = client.Type;
				_lastSeen = client.LastSeen;
				_connectedAt = client.ConnectedAt;
				_user = client.User.ToLower();
				_authenticated = client.Authenticated;
				_tag = client.Tag;
				_version = client.Version;
				_country = client.Country;
			}
		}
		
		public ClientInfo(string xml) {
			FromXmlNode(xml);
		}		

		public eOriginatorType Type {
			get {
				return _type;
			}
		}
		
		public IPEndPoint IP {
			get {
				return _ip;
			}
			set {
				_ip = value;
				NotifyModifiedEventListeners();
			}
		}

		public string User {
			get {
				return _user;
			}
			set {
				_user = value.ToLower();
				NotifyModifiedEventListeners();
			}
		}

		public DateTime LastSeen {
			get {
				return _lastSeen;
			}
			set {
				_lastSeen = value;
				NotifyModifiedEventListeners();
			}
		}

		public bool Authenticated {
			get {
				return _authenticated;
			}
			set {
				_authenticated = value;
				NotifyModifiedEventListeners();
			}
		}

		public object Tag {
			get {
				return _tag;
			}
			set {
				_tag = value;
				NotifyModifiedEventListeners();
			}
		}

		public string Country {
			get {
				return _country;
			}
			set {
				_country = value;
				NotifyModifiedEventListeners();
			}
		}

		/// <summary>
		/// Country may hold two colon-separated forms; this returns the second part, so "AB:Long
		/// name" gives "Long name", and it returns the whole value when there is no colon.
		/// </summary>
		public string CountryLong {
			get {
				string[] parts = _country.Split(':');
				if(parts.Length > 1) return parts[1];
				else return _country;
			}
		}

		public Version Version {
			get {
				return _version;
			}
			set {
				_version = value;
				NotifyModifiedEventListeners();
			}
		}

		public ulong Hash {
			get {
				return IP2Hash(this.IP);
			}
		}

		public DateTime ConnectedAt {
			get {
				return _connectedAt;
			}
		}

		public Authenticator Authenticator {
			get {
				return _authenticator;
			}
		}
		
		/// <summary>
		/// ToXmlNode writes SentBytes as download and ReceivedBytes as upload, and FromXmlNode
		/// reads them back the same way, so upload counts bytes received from this peer.
		/// </summary>
		public long SentBytes {
			get {
				return _sentBytes;
			}
			set {
				_sentBytes = value;
			}
		}

		public long ReceivedBytes {
			get {
				return _receivedBytes;
			}
			set {
				_receivedBytes = value;
			}
		}
		
		public override string ToString() {
			return string.Format("ClientInfo: type: {0}, ip: {1}, version: {2}, connected_at: {3}, last_seen: {4}, user: {5}, authenticated: {6}, country: {7}, tag: {8}, sent: {9}B, received: {10}B",
			                     _type, _ip, _version, _connectedAt, _lastSeen, _user, _authenticated, _country, _tag, _sentBytes, _receivedBytes);
		}

		public static ulong IP2Hash(IPEndPoint ep) {
			ulong result = BitConverter.ToUInt32(ep.Address.GetAddressBytes(), 0);
			result <<= 32;
			result += (ulong)ep.Port;
			return result;
		}				
		
		/// <summary>
		/// Appends a client element with login, auth, version, ip/addr, ip/port, the type as a byte
		/// number, both times in Unix milliseconds, an optional tag, country, upload and download.
		/// An exception is logged and returns false, and any elements appended before it stay in
		/// the document.
		/// </summary>
		public bool ToXmlNode(XmlDocument doc, XmlNode parent) {
			try {
				XmlNode root = doc.CreateElement("client");
				parent.AppendChild(root);

				XmlNode child = null;
				
				child = doc.CreateElement("login");
				child.InnerText = this.User; 
				root.AppendChild(child);
				
				child = doc.CreateElement("auth");
				child.InnerText = this.Authenticated.ToString();
				root.AppendChild(child);
				
				child = doc.CreateElement("version");
				child.InnerText = this.Version.ToString();
				root.AppendChild(child);
								
				XmlNode ip = doc.CreateElement("ip");
				root.AppendChild(ip);

				child = doc.CreateElement("addr");
				child.InnerText = this.IP.Address.ToString(); 
				ip.AppendChild(child);

				child = doc.CreateElement("port");
				child.InnerText = this.IP.Port.ToString();
				ip.AppendChild(child);
				
				child = doc.CreateElement("type");
				child.InnerText = ((byte)Type).ToString();
				root.AppendChild(child);
				
				child = doc.CreateElement("connected_at");
				child.InnerText = Util.DateTimeToUnixMilliseconds(ConnectedAt).ToString();
				root.AppendChild(child);

				child = doc.CreateElement("last_seen");
				child.InnerText = Util.DateTimeToUnixMilliseconds(LastSeen).ToString();
				root.AppendChild(child);
				
				// A null tag writes no element, and FromXmlNode turns empty tag text back into
				// null. A non-null tag therefore returns as its ToString text, not as the original
				// object.
				if(this.Tag != null) {
					child = doc.CreateElement("tag");
					child.InnerText = this.Tag.ToString();
					root.AppendChild(child);
				}
				
				child = doc.CreateElement("country");
				child.InnerText = Country;
				root.AppendChild(child);
				
				child = doc.CreateElement("upload");
				child.InnerText = _receivedBytes.ToString();
				root.AppendChild(child);
				
				child = doc.CreateElement("download");
				child.InnerText = _sentBytes.ToString();
				root.AppendChild(child);
				
				return true;
			}
			catch(Exception e) {
				Logger.WriteLog(e.Message, Logger.LogLevel.ERROR);
				Logger.WriteLog(e.StackTrace, Logger.LogLevel.ERROR);
				
				return false;
			}			
		}

		/// Initialization from XML, that could be retrieved by function ToXmlNode()
		private void FromXmlNode(string xml) {
			// The document's first child is taken as the client element. Fields are assigned in
			// order, so an exception keeps the values parsed before it and the initializer
			// defaults after it, and the exception is only logged. Because the endpoint is read
			// first, a bad ip block leaves every field at its default.
			try {
				XmlDocument doc = new XmlDocument();
				// With the resolver cleared, the parser fetches no external resources that the
				// text refers to.
				doc.XmlResolver = null;
				
				doc.LoadXml(xml);

				_ip = new IPEndPoint(IPAddress.Parse(Util.GetXmlNodeData(doc.FirstChild,"ip/addr")), 
				                    int.Parse(Util.GetXmlNodeData(doc.FirstChild,"ip/port")));
				
				// Missing values fall back as follows: type to 0, last_seen and connected_at to
				// the current UTC time, auth to false, and upload and download to 0.
				_type = (eOriginatorType)Util.GetXmlNodeData(doc.FirstChild,"type", (byte)0);
				_lastSeen = Util.UnixMillisecondsToDateTime(Util.GetXmlNodeData(doc.FirstChild,"last_seen", Util.DateTimeToUnixMilliseconds(DateTime.UtcNow)));
				_connectedAt = Util.UnixMillisecondsToDateTime(Util.GetXmlNodeData(doc.FirstChild, "connected_at", Util.DateTimeToUnixMilliseconds(DateTime.UtcNow)));
				_user = Util.GetXmlNodeData(doc.FirstChild,"login");
				_authenticated = Util.GetXmlNodeData(doc.FirstChild,"auth", false);
				_tag = Util.GetXmlNodeData(doc.FirstChild, "tag").Equals("")?null:Util.GetXmlNodeData(doc.FirstChild, "tag");
				
				_version = new Version(Util.GetXmlNodeData(doc.FirstChild,"version"));
				_country = Util.GetXmlNodeData(doc.FirstChild,"country");
				_receivedBytes = Util.GetXmlNodeData(doc.FirstChild,"upload", (long)0);
				_sentBytes = Util.GetXmlNodeData(doc.FirstChild,"download", (long)0);
			}
			catch(Exception e) {
				Logger.WriteLog(e.Message, Logger.LogLevel.ERROR);
				Logger.WriteLog(e.StackTrace, Logger.LogLevel.ERROR);
			}		
		}

		/// <summary>
		/// These initializers are what the value constructors leave in place. Both times start as
		/// local DateTime.Now, whereas FromXmlNode falls back to UTC.
		/// </summary>
		protected eOriginatorType _type = eOriginatorType.undefined;
		protected IPEndPoint _ip = null;
		protected DateTime _lastSeen = DateTime.Now;
		protected string _user = "";
		protected bool _authenticated = false;
		protected object _tag = null;
		protected Version _version = new Version(1, 0);
		protected DateTime _connectedAt = DateTime.Now;
		protected string _country = "";
		protected Authenticator _authenticator = null;
		protected long _receivedBytes = 0;
		protected long _sentBytes = 0;
		
		/// <summary>
		/// Handlers are stored in the private delegate and run synchronously on the thread that
		/// called the setter.
		/// </summary>
		public event EventHandler Modified {
			add {
				_modified += value;
			}
			remove {
				_modified -= value;
			}
		}
		
		private EventHandler _modified = null;
		
		private void NotifyModifiedEventListeners() {
			if(_modified != null) {
				_modified(this, new EventArgs());
			}
		}
	};
}

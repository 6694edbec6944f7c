/*
 * Holds the presence server's configuration in memory and persists it to an XML file with root
 * element presence_server. Load reads the file and hands its text to FromXmlNode; if the file is
 * missing, Load writes the current values instead so the file gets created. ToXmlNode writes the
 * same values under matching element names, so a name changed on one side must be changed on the
 * other. Every property setter and Reinit set a modified flag, which only a successful Save
 * clears. The finalizer saves any changes still pending. The constructor reads nothing, so values
 * stay at their field initializers until Load or LoadFromXml runs.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Text;
using FenviVo.Generic;

namespace FenviVo.Common
{
	/// <summary>
	/// Настройки серера предтсавления.
	/// </summary>
	public class PresenceServerSettings
	{
		/// <summary>
		/// The constructor sets this, using "presence_server.xml" for a null or empty argument; a
		/// relative name is resolved against the process's current directory.
		/// </summary>
		private string	_fileName							= "";
		/// <summary>
		/// Set by every setter and by Reinit, cleared only after Save has written the file; the
		/// finalizer saves while it is still true.
		/// </summary>
		private bool	_isModified							= false;
		/// <summary>
		/// Most of these initial values match the fallbacks FromXmlNode uses for missing elements,
		/// so a freshly created file and a file with missing entries usually give the same values.
		/// </summary>
		private string	_dbConnString						= "";			// строка соединения с базой данных
		private ushort	_presencePort						= 15000;		// порт обработки клиентских соединений
		private ushort	_dedicatedPort						= 15001;		// порт обработки подключения преобразователей
		private int		_maxDedicatedConnections			= 1024;			// макс. кол-во подключений преобразователей
		private int		_clientHandlerPoolSize				= 10;			// макс. кол-во обработчиков соединений
		private int		_adminClientInactivityTimeout		= 60000;		// интервал отключения неактивных логинов администраторских клиентов
		private int		_agentInactivityTimeout				= 7000;			// интервал отключения неактивных логинов агентов
		private int		_webClientInactivityTimeout			= 2000;			// интервал отключения неактивных логинов клиентов
		private Version	_minGrabberVersion					= new Version("1.0");		// мин. версия клиента GrabberEx
		private Version	_minMobileClientVersion				= new Version("1.0");		// мин. версия клиента MobileClient
		private Version	_minRecordEnabledGrabberVersion		= new Version("3.0");		// мин. версия клиента, поддерживающего запись
		private string	_ipUpdateUrl						= "";			// URL обновления информации о серверах
		/// <summary>
		/// Kept as a TimeSpan but written as whole seconds: the default 10 minutes is stored as
		/// "600", and 90.7 seconds would be stored as "90".
		/// </summary>
		private TimeSpan _ipUpdateInterval					= TimeSpan.FromMinutes(10);	// периодичность обновления информации о серверах
		private int		_freeServiceDays					= 7;			// кол-во дней бесплатного пользования сервисом
		private UserInfo.eServiceType _initialServiceType	= UserInfo.eServiceType.basic;	// тип сервиса, получаемый пользователем после регистрации
		private eTransport _mediaTransport					= eTransport.tcp;	// транспорт медиа-сервера

		private string _loggerUrl							= "";			// URL для подключения к Logger
		private string _authoriserUrl						= "";			// URL для подключения к Authoriser

		/// <summary>
		/// Stays IPAddress.Any until FromXmlNode resolves external_address; Reinit leaves it
		/// unchanged.
		/// </summary>
		private IPAddress _externalAddress					= IPAddress.Any; // внешний IP сервера

		/// <summary>
		/// Only stores the file name; call Load afterwards to read or create the file.
		/// </summary>
		public	PresenceServerSettings(string file) { _fileName = (file == null || file.Equals("")) ? "presence_server.xml" : file; }
		/// <summary>
		/// Runs on the finalizer thread at a time chosen by the garbage collector. Save catches and
		/// logs its own exceptions, so a failed write here is only logged.
		/// </summary>
		~PresenceServerSettings()	{ if (_isModified) Save(); }

		/// <summary>
		/// Parses a presence_server document from a string without touching the file or the
		/// modified flag.
		/// </summary>
		public bool LoadFromXml(string xml) { return FromXmlNode(xml); }

		public bool	Reinit(PresenceServerSettings settings) {
			// The class does not override Equals, so this is a reference comparison: passing null
			// or this same instance returns false and changes nothing.
			if (settings == null || Equals(settings)) return false;

			// Copies through the other object's getters. The file name and external address of
			// this instance are kept.
			_dbConnString					= settings.DBConnString;
			_presencePort					= settings.PresencePort;
			_dedicatedPort					= settings.DedicatedPort;
			_maxDedicatedConnections		= settings.MaxDedicatedConnections;
			_clientHandlerPoolSize			= settings.ClientHandlerPoolSize;
			_adminClientInactivityTimeout	= settings.AdminClientInactivityTimeout;
			_agentInactivityTimeout			= settings.AgentInactivityTimeout;
			_webClientInactivityTimeout		= settings.WebClientInactivityTimeout;
			_minGrabberVersion				= settings.MinGrabberVersion;
			_minRecordEnabledGrabberVersion	= settings.MinRecordEnabledGrabberVersion;
			_minMobileClientVersion			= settings.MinMobileClientVersion;
			_ipUpdateUrl					= settings.IpUpdateUrl;
			_ipUpdateInterval				= settings.IpUpdateInterval;
			_freeServiceDays				= settings.FreeServiceDays;
			_initialServiceType				= settings.InitialServiceType;
			_mediaTransport					= settings.MediaTransport;
			_loggerUrl						= settings.LoggerUrl;
			_authoriserUrl					= settings.AuthoriserUrl;

			// Marks the copy as unsaved so that the next Save, or the finalizer, writes it to this
			// instance's file.
			_isModified						= true;

			return true;
		}

		/// <summary>
		/// Загрузка параметров.
		/// </summary>
		public bool Load() {
			bool ret = false;

			XmlDocument doc = new XmlDocument();
			// With no file, Init saves the current values, which creates the file with defaults;
			// the result is whether that write succeeded.
			if (!File.Exists(_fileName)) { ret = Init(); }
			else {
				try {
					using (XmlTextReader xmlReader = new XmlTextReader(_fileName)) {
						// A null resolver stops the reader from fetching external DTDs or entities
						// referenced by the file.
						xmlReader.XmlResolver = null;
						doc.Load(xmlReader);
					}
					// FromXmlNode takes a string, so the loaded document is turned back into text.
					// Its XPaths start at /presence_server, so the file's root must have that
					// name.
					ret = FromXmlNode(doc.InnerXml);
				}
				catch (Exception ex) {
					// Reached on file or XML read errors; the fields keep their previous values
					// and Load returns false.
					Logger.WriteLog(ex.Message,			Logger.LogLevel.ERROR);
					Logger.WriteLog(ex.StackTrace,		Logger.LogLevel.ERROR);
				}
			}
			return ret;
		}

		/// <summary>
		/// Сохранение параметров.
		/// </summary>
		public bool Save() {
			bool ret = false;
			try {
				XmlDocument doc = new XmlDocument();
				// A new document is built on each call, so the file holds exactly the current
				// values. If ToXmlNode fails, nothing is written and the modified flag stays set.
				doc.LoadXml("<presence_server></presence_server>");
				ret = ToXmlNode(doc, doc.DocumentElement);
				if (ret) {
					using (XmlTextWriter wr = new XmlTextWriter(_fileName, Encoding.UTF8))
						doc.Save(wr);
					// Cleared only after the writer has been disposed without an exception.
					_isModified = false;
				}
				else {ret = false;}
			}
			catch (Exception ex) {
				Logger.WriteLog(ex.Message,			Logger.LogLevel.ERROR);
				Logger.WriteLog(ex.StackTrace,		Logger.LogLevel.ERROR);
			}
			return ret;
		}

		/// <summary>
		/// Строка соединения с базой данных.
		/// </summary>
		public string DBConnString {
			get { return _dbConnString; }
			// Only this string setter turns null into ""; the other string setters store null as
			// given.
			set { _dbConnString = value == null ? "" : value; _isModified = true; }
		}

		/// <summary>
		/// Порт представления.
		/// </summary>
		public ushort PresencePort {
			get { return _presencePort;}
			// Every setter marks the settings as modified, even when the new value equals the old
			// one.
			set { _presencePort = value; _isModified = true; }
		}

		/// <summary>
		/// Порт dedicated - подключения преобразователей.
		/// </summary>
		public ushort DedicatedPort	{
			get { return _dedicatedPort;}
			set { _dedicatedPort = value; _isModified = true; }
		}

		/// <summary>
		/// Макс. кол-во подключений dedicated - преобразователей.
		/// </summary>
		public int MaxDedicatedConnections {
			get { return _maxDedicatedConnections; }
			set { _maxDedicatedConnections = value; _isModified = true; }
		}

		/// <summary>
		/// Макс. кол-во обработчиков соединений.
		/// </summary>
		public int ClientHandlerPoolSize {
			get { return _clientHandlerPoolSize; }
			set { _clientHandlerPoolSize = value; _isModified = true; }
		}

		/// <summary>
		/// Интервал отключения неактивных логинов агентов.
		/// </summary>
		public int AgentInactivityTimeout {
			get { return _agentInactivityTimeout; }
			set { _agentInactivityTimeout = value; _isModified = true; }
		}

		/// <summary>
		/// Интервал отключения неактивных логинов администраторских клиентов.
		/// </summary>
		public int AdminClientInactivityTimeout {
			get { return _adminClientInactivityTimeout; }
			set { _adminClientInactivityTimeout = value; _isModified = true; }
		}

		/// <summary>
		/// Кол-во дней бесплатного пользования сервисом.
		/// </summary>
		public int FreeServiceDays {
			get { return _freeServiceDays; }
			set { _freeServiceDays = value; _isModified = true; }
		}

		/// <summary>
		/// Интервал отключения неактивных логинов web-клиентов.
		/// </summary>
		public int WebClientInactivityTimeout {
			get { return _webClientInactivityTimeout; }
			set { _webClientInactivityTimeout = value; _isModified = true; }
		}

		/// <summary>
		/// Минимальная версия приложений агентов.
		/// </summary>
		public Version MinGrabberVersion {
			// Only Major and Minor are written by ToXmlNode. For example, a value of 2.1.5 is
			// saved as 2 and 1 and reads back as 2.1.
			get { return _minGrabberVersion; }
			set { _minGrabberVersion = value; _isModified = true; }
		}

		/// <summary>
		/// Минимальная версия приложений агентов, поддерживающих запись с рабочего стола клиента.
		/// </summary>
		public Version MinRecordEnabledGrabberVersion {
			get { return _minRecordEnabledGrabberVersion; }
			set { _minRecordEnabledGrabberVersion = value; _isModified = true; }
		}

		/// <summary>
		/// Минимальная версия приложений клиентов мобильной связи.
		/// </summary>
		public Version MinMobileClientVersion {
			get { return _minMobileClientVersion; }
			set { _minMobileClientVersion = value; _isModified = true; }
		}

		/// <summary>
		/// URL обновления информации о серверах.
		/// </summary>
		public string IpUpdateUrl {
			get { return _ipUpdateUrl; }
			set { _ipUpdateUrl = value; _isModified = true; }
		}

		/// <summary>
		/// Периодичность обновления информации о серверах.
		/// </summary>
		public TimeSpan IpUpdateInterval {
			get { return _ipUpdateInterval; } 
			set { _ipUpdateInterval = value; _isModified = true; }
		}

		/// <summary>
		/// Тип сервиса, получаемый пользователем после регистрации.
		/// </summary>
		public UserInfo.eServiceType InitialServiceType {
			get { return _initialServiceType; }
			set { _initialServiceType = value; _isModified = true; }
		}

		/// <summary>
		/// Транспорт медиа-сервера.
		/// </summary>
		public eTransport MediaTransport {
			get { return _mediaTransport; }
			set { _mediaTransport = value; _isModified = true; }
		}

		/// <summary>
		/// URL для подключения к Logger.
		/// </summary>
		public string LoggerUrl {
			get { return _loggerUrl; }
			set { _loggerUrl = value; _isModified = true; }
		}

		/// <summary>
		/// URL для подключения к Authoriser.
		/// </summary>
		public string AuthoriserUrl {
			get { return _authoriserUrl; }
			set { _authoriserUrl = value; _isModified = true; }
		}

		/// <summary>
		/// Внешний адрес сервера.
		/// </summary>
		public IPAddress ExternalAddress {
			get { return _externalAddress; }
			set { _externalAddress = value; _isModified = true; }
		}

		/// <summary>
		/// Кодирование параметров в XML-ноду.
		/// </summary>
		/// <param name="doc">Документ XML</param>
		/// <param name="parent">Родительская нода</param>
		/// <returns>true - успешное завершение</returns>
		public bool ToXmlNode(XmlDocument doc, XmlNode parent) {
			// Appends the elements to parent in a fixed order. If an exception occurs, the
			// elements already appended stay in parent and the method returns false.
			bool ret = false;
			try {
				XmlNode node = doc.CreateElement("db_conn_string");
				node.InnerText = _dbConnString;
				parent.AppendChild(node);

				node = doc.CreateElement("presence_port");
				node.InnerText = _presencePort.ToString();
				parent.AppendChild(node);

				node = doc.CreateElement("dedicated_port");
				node.InnerText = _dedicatedPort.ToString();
				parent.AppendChild(node);

				node = doc.CreateElement("max_dedicated_connections");
				node.InnerText = _maxDedicatedConnections.ToString();
				parent.AppendChild(node);

				node = doc.CreateElement("client_handler_pool_size");
				node.InnerText = _clientHandlerPoolSize.ToString();
				parent.AppendChild(node);

				node = doc.CreateElement("admin_client_inactivity_timeout");
				node.InnerText = _adminClientInactivityTimeout.ToString();
				parent.AppendChild(node);

				// The agent timeout is stored under this element name; FromXmlNode reads the same
				// path.
				node = doc.CreateElement("grabber_client_inactivity_timeout");
				node.InnerText = _agentInactivityTimeout.ToString();
				parent.AppendChild(node);

				node = doc.CreateElement("web_client_inactivity_timeout");
				node.InnerText = _webClientInactivityTimeout.ToString();
				parent.AppendChild(node);
				//
				XmlNode section = doc.CreateElement("min_grabber_version");
				parent.AppendChild(section);

				node = doc.CreateElement("major");
				node.InnerText = _minGrabberVersion.Major.ToString();
				section.AppendChild(node);

				node = doc.CreateElement("minor");
				node.InnerText = _minGrabberVersion.Minor.ToString();
				section.AppendChild(node);
				//
				section = doc.CreateElement("min_remote_access_version");
				parent.AppendChild(section);

				node = doc.CreateElement("major");
				node.InnerText = _minRecordEnabledGrabberVersion.Major.ToString();
				section.AppendChild(node);

				node = doc.CreateElement("minor");
				node.InnerText = _minRecordEnabledGrabberVersion.Minor.ToString();
				section.AppendChild(node);
				//
				section = doc.CreateElement("min_mobile_client_version");
				parent.AppendChild(section);

				node = doc.CreateElement("major");
				node.InnerText = _minMobileClientVersion.Major.ToString();
				section.AppendChild(node);

				node = doc.CreateElement("minor");
				node.InnerText = _minMobileClientVersion.Minor.ToString();
				section.AppendChild(node);
				//
				section = doc.CreateElement("ip_update");
				parent.AppendChild(section);

				node = doc.CreateElement("url");
					node.InnerText = _ipUpdateUrl;
					section.AppendChild(node);

				node = doc.CreateElement("interval");
					// The cast drops fractional seconds; FromXmlNode reads the number back through
					// TimeSpan.FromSeconds.
					node.InnerText = ((int)_ipUpdateInterval.TotalSeconds).ToString();
					section.AppendChild(node);
				//
				node = doc.CreateElement("free_service_days");
					node.InnerText = _freeServiceDays.ToString();
					parent.AppendChild(node);

				node = doc.CreateElement("service_type");
					// Both enums are written as their numeric byte values and cast back from byte
					// on load.
					node.InnerText = ((byte)_initialServiceType).ToString();
					parent.AppendChild(node);

				node = doc.CreateElement("media_transport");
					node.InnerText = ((byte)_mediaTransport).ToString();
					parent.AppendChild(node);
				//
				node = doc.CreateElement("logger_url");
					node.InnerText = _loggerUrl;
					parent.AppendChild(node);

				node = doc.CreateElement("authoriser_url");
					node.InnerText = _authoriserUrl;
					parent.AppendChild(node);
				//
				node = doc.CreateElement("external_address");
					node.InnerText = _externalAddress.ToString();
					parent.AppendChild(node);

				ret = true;
			}
			catch (Exception ex) {
				Logger.WriteLog(ex.Message,			Logger.LogLevel.ERROR);
				Logger.WriteLog(ex.StackTrace,		Logger.LogLevel.ERROR);
			}
			return ret;
		}

		/// <summary>
		/// Декодирование параметров из XML-ноды.
		/// </summary>
		/// <param name="xml">Строка,содержащая XML представление ноды</param>
		/// <returns>true - успешное завершение</returns>
		private bool FromXmlNode(string xml) {
			// Fields are assigned one at a time. If an exception occurs partway through, the
			// fields assigned earlier keep their new values and the method returns false.
			try {
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.LoadXml(xml);

				_dbConnString = Util.GetXmlNodeData(doc, "/presence_server/db_conn_string", "");
				_presencePort = Util.GetXmlNodeData(doc, "/presence_server/presence_port", (ushort)15000);
				_dedicatedPort = Util.GetXmlNodeData(doc, "/presence_server/dedicated_port", (ushort)15001);
				_maxDedicatedConnections = Util.GetXmlNodeData(doc, "/presence_server/max_dedicated_connections", 1024);
				_clientHandlerPoolSize = Util.GetXmlNodeData(doc, "/presence_server/client_handler_pool_size", 10);
				_adminClientInactivityTimeout = Util.GetXmlNodeData(doc, "/presence_server/admin_client_inactivity_timeout", 60000);
				_agentInactivityTimeout = Util.GetXmlNodeData(doc, "/presence_server/grabber_client_inactivity_timeout", 7000);
				_webClientInactivityTimeout = Util.GetXmlNodeData(doc, "/presence_server/web_client_inactivity_timeout", 2000);
				// Versions are rebuilt from separate major and minor elements. When both are
				// missing, the fallbacks 1 and 0 give 1.0.
				_minGrabberVersion = new Version(
					Util.GetXmlNodeData(doc, "/presence_server/min_grabber_version/major", 1),
					Util.GetXmlNodeData(doc, "/presence_server/min_grabber_version/minor", 0));
				_minRecordEnabledGrabberVersion = new Version(
					Util.GetXmlNodeData(doc, "/presence_server/min_remote_access_version/major", 3),
					Util.GetXmlNodeData(doc, "/presence_server/min_remote_access_version/minor", 0));
				_minMobileClientVersion = new Version(
					Util.GetXmlNodeData(doc, "/presence_server/min_mobile_client_version/major", 1),
					Util.GetXmlNodeData(doc, "/presence_server/min_mobile_client_version/minor", 0));
				_ipUpdateUrl = Util.GetXmlNodeData(doc, "/presence_server/ip_update/url", "");
				// The interval is read in seconds; the fallback 600 gives 10 minutes.
				_ipUpdateInterval = TimeSpan.FromSeconds(
					Util.GetXmlNodeData(doc, "/presence_server/ip_update/interval", 600));
				_freeServiceDays = Util.GetXmlNodeData(doc, "/presence_server/free_service_days", 999);
				_initialServiceType = (UserInfo.eServiceType)Util.GetXmlNodeData(doc, "/presence_server/service_type", (byte)0);
				_mediaTransport = (eTransport)Util.GetXmlNodeData(doc, "/presence_server/media_transport", (byte)0);
				_loggerUrl = Util.GetXmlNodeData(doc, "/presence_server/logger_url", "");
				_authoriserUrl = Util.GetXmlNodeData(doc, "/presence_server/authoriser_url", "");

				// определяем внешний адрес сервера
				try
				{
					IPHostEntry ipHost = Dns.GetHostByName(Util.GetXmlNodeData(doc, "/presence_server/external_address", "127.0.0.1"));
					IPAddress[] ips = ipHost.AddressList;
					this._externalAddress = ips[ips.Length - 1];
				}
				catch (Exception) { }

				// Returns true even when the external address could not be resolved.
				return true;
			}
			catch (Exception ex) {
				Logger.WriteLog(ex.Message,			Logger.LogLevel.ERROR);
				Logger.WriteLog(ex.StackTrace,		Logger.LogLevel.ERROR);
			}
			return false;
		}

		/// <summary>
		/// Сброс к состоянию "по умолчанию"
		/// </summary>
		/// <returns>true - успешное завершение</returns>
		private bool Init() {
			// Changes no fields; it only saves whatever values the fields hold. Load calls it when
			// the file does not exist.
			bool ret = false;
			try {
				ret = Save();
			}
			catch (Exception ex) {
				Logger.WriteLog(ex.Message,			Logger.LogLevel.ERROR);
				Logger.WriteLog(ex.StackTrace,		Logger.LogLevel.ERROR);
			}

			return ret;
		}
    }
}

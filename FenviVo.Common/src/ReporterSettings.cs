/*
 * Holds the report generator's database connection string, SMTP host, SMTP credentials and
 * recipient list, and persists them to an XML file with root element reporter. Load parses the
 * file through FromXmlNode, or creates it by saving the current values when it is missing.
 * ToXmlNode writes the same element paths that FromXmlNode reads. The setters mark the settings as
 * modified, Save clears the flag, and the finalizer saves any changes still pending.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using FenviVo.Generic;

namespace FenviVo.Common
{
	/// <summary>
	/// Настройки генератора отчетов
	/// </summary>
	public class ReporterSettings
	{
		private string		_fileName			= "";
		private bool		_isModified			= false;
		private string		_dbConnString		= "";		// строка соединения с базой данных
		private string		_smtpHost			= "";		// хост SMTP-сервера
		/// <summary>
		/// Replaced by a new object when the settings are loaded; the property exposes this object
		/// read-only.
		/// </summary>
		private Credentials	_smtpCredentials	= new Credentials();	// SMTP-авторизация
		private string		_recipients			= "";		// адреса получателей отчетов

		/// <summary>
		/// A null or empty name becomes "reporter.xml".
		/// </summary>
		public	ReporterSettings(string file) { _fileName = (file == null || file.Equals("")) ? "reporter.xml" : file; }
		~ReporterSettings()	{ if (_isModified) Save(); }

		public bool LoadFromXml(string xml) { return FromXmlNode(xml); }

		/// <summary>
		/// Загрузка параметров.
		/// </summary>
		public bool Load() {
			bool ret = false;

			XmlDocument doc = new XmlDocument();
			if (!File.Exists(_fileName)) { ret = Init(); }
			else {
				try {
					using (XmlTextReader xmlReader = new XmlTextReader(_fileName)) {
						xmlReader.XmlResolver = null;
						doc.Load(xmlReader);
					}
					ret = FromXmlNode(doc.InnerXml);
				}
				catch (Exception ex) {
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
				doc.LoadXml("<reporter></reporter>");
				ret = ToXmlNode(doc, doc.DocumentElement);
				if (ret) {
					using (XmlTextWriter wr = new XmlTextWriter(_fileName, Encoding.UTF8))
						doc.Save(wr);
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
			// All three string setters turn null into "" before storing it.
			set { _dbConnString = value == null ? "" : value; _isModified = true; }
		}

		/// <summary>
		/// Хост SMTP-сервера.
		/// </summary>
		public string SmtpHost {
			get { return _smtpHost; }
			set { _smtpHost = value == null ? "" : value; _isModified = true; }
		}

		/// <summary>
		/// Адреса получателей отчетов (через ";").
		/// </summary>
		public string Recipients {
			get { return _recipients; }
			set { _recipients = value == null ? "" : value; _isModified = true; }
		}

		/// <summary>
		/// SMTP-авторизация.
		/// </summary>
		public Credentials SmtpCredentials {
			// Returns the held instance. Changing it through this reference does not set
			// _isModified, so those edits are saved only by an explicit Save or when another
			// setter has also run.
			get { return _smtpCredentials; }
		}

		/// <summary>
		/// Кодирование параметров в XML-ноду.
		/// </summary>
		/// <param name="doc">Документ XML</param>
		/// <param name="parent">Родительская нода</param>
		/// <returns>true - успешное завершение</returns>
		public bool ToXmlNode(XmlDocument doc, XmlNode parent) {
			bool ret = false;
			try {
				XmlNode node = doc.CreateElement("db_conn_string");
				node.InnerText = _dbConnString;
				parent.AppendChild(node);
				//
				XmlNode section = doc.CreateElement("smtp");
				parent.AppendChild(section);

				node = doc.CreateElement("host");
				node.InnerText = _smtpHost;
				section.AppendChild(node);

				// The credentials write their own nodes into the smtp section, and FromXmlNode
				// reads them back from /reporter/smtp/credentials.
				_smtpCredentials.ToXmlNode(doc, section);
				//
				node = doc.CreateElement("mail_recipients");
				node.InnerText = _recipients;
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
			try {
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.LoadXml(xml);

				_dbConnString = Util.GetXmlNodeData(doc, "/reporter/db_conn_string", "");
				_smtpHost = Util.GetXmlNodeData(doc, "/reporter/smtp/host", "");
				// The credentials are rebuilt from the full XML text of their node.
				_smtpCredentials = new Credentials(Util.GetXmlNode(doc, "/reporter/smtp/credentials").OuterXml);
				// Unlike the other reads, this one passes no fallback value.
				_recipients = Util.GetXmlNodeData(doc, "/reporter/mail_recipients");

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
			// Does not reset any values; it writes the current fields, which is how Load creates a
			// missing file.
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

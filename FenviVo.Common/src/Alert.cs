/*
 * Holds one alert (event type, recipients, subject, message, icon, optional command and URL,
 * display time in milliseconds) and converts it to and from XML. ToXmlNode appends an alert
 * element with one child element per field and a list of recipient elements. The string
 * constructor parses that same layout back through FromXmlNode.
 */
using System;
using System.Collections;
using System.Xml;
using FenviVo.Generic;

namespace FenviVo.Common
{
	///////////////////////////////////////////////////////////////////
	public class Alert
	{
		private ActivityEvent.eType		_type = ActivityEvent.eType.generic;
		/// <summary>
		/// The constructors that take recipients store the caller's list itself, so later changes
		/// to that list show up in this alert.
		/// </summary>
		private ArrayList				_recipients = new ArrayList();
		private string					_subject = "";
		private string					_msg = "";
		private byte[]					_icon = null;
		private string					_command = "";
		private string					_url = "";
		/// <summary>
		/// Display time; 10000 is used when no value is given and also when parsing XML.
		/// </summary>
		private int						_duration = 10000;

		public Alert()
		{}

		public Alert(ActivityEvent.eType type, ArrayList recipients, string subject, string msg, byte[] icon, int duration)
		{
			_type = type;
			_recipients = recipients;
			_subject = subject;
			_msg = msg;
			_icon = icon;
			_duration = duration;
		}

		public Alert(ActivityEvent.eType type, ArrayList recipients, string subject, string msg, byte[] icon, int duration, string command, string url)
		{
			_type = type;
			_recipients = recipients;
			_subject = subject;
			_msg = msg;
			_icon = icon;
			_duration = duration;
			_command = command;
			_url = url;
		}

		public Alert(string xml)
		{
			FromXmlNode(xml);
		}

		public ActivityEvent.eType Type
		{
			get { return _type; }
		}

		public ArrayList Recipients
		{
			get { return _recipients; }
		}

		public string Subject
		{
			get { return _subject; }
		}

		public string Message
		{
			get { return _msg; }
		}

		public byte[] Icon
		{
			get { return _icon; }
		}

		public string Command
		{
			get { return _command; }
		}

		public string Url
		{
			get { return _url; }
		}

		public int Duration
		{
			get { return _duration; }
		}



		///////////////////////////////////////////////////////////////////
		public override string ToString()
		{
			return String.Format("Alert: type: {0}, subj: {1}, msg: {2}, cmd: {3}, url: {4}, duration: {5}", _type, _subject, _msg, _command, _url, _duration);
		}

		///////////////////////////////////////////////////////////////////
		public bool ToXmlNode(XmlDocument doc, XmlNode parent)
		{
			bool ret;

			try
			{
				XmlNode elemAlert = doc.CreateElement("alert");
				parent.AppendChild(elemAlert);
				XmlNode childElem = null;

				childElem = doc.CreateElement("type");				childElem.InnerText = ((int)_type).ToString();		elemAlert.AppendChild(childElem);
				childElem = doc.CreateElement("subject");			childElem.InnerText = _subject;						elemAlert.AppendChild(childElem);
				childElem = doc.CreateElement("msg");				childElem.InnerText = _msg;							elemAlert.AppendChild(childElem);
				childElem = doc.CreateElement("cmd");				childElem.InnerText = _command;						elemAlert.AppendChild(childElem);
				childElem = doc.CreateElement("url");				childElem.InnerText = _url;							elemAlert.AppendChild(childElem);
				
				// The icon is written as text made by Util.ByteArray2HexString; FromXmlNode
				// reverses it with Util.HexString2ByteArray.
				childElem = doc.CreateElement("icon");				childElem.InnerText = Util.ByteArray2HexString(_icon, "");	elemAlert.AppendChild(childElem);
				childElem = doc.CreateElement("duration");			childElem.InnerText = _duration.ToString();			elemAlert.AppendChild(childElem);

				XmlNode recipientsElem = doc.CreateElement("recipients"); elemAlert.AppendChild(recipientsElem);
				// Every item must be a string; any other type throws InvalidCastException, which
				// the catch logs and turns into false.
				foreach (string recipient in _recipients)
				{
					childElem = doc.CreateElement("recipient");
					childElem.InnerText = recipient;
					recipientsElem.AppendChild(childElem);
				}

				ret = true;
			}
			catch (System.Exception x) { Logger.WriteLog(x.Message, Logger.LogLevel.ERROR); Logger.WriteLog(x.StackTrace, Logger.LogLevel.ERROR); ret = false; }

			return ret; 
		}

		///////////////////////////////////////////////////////////////////
		private void FromXmlNode(string xml)
		{
			try
			{
				// parse xml
				XmlDocument doc = new XmlDocument();
				// With no resolver, the parser does not fetch external DTDs or entities named in
				// the input.
				doc.XmlResolver = null;
				doc.LoadXml(xml);

				// The scalar fields are read relative to doc.FirstChild, so the alert element must
				// be the document's first node, while icon and recipients are found by absolute
				// paths below /alert.
				_type = (ActivityEvent.eType)Util.GetXmlNodeData(doc.FirstChild, "type", 0);
				_subject = Util.GetXmlNodeData(doc.FirstChild, "subject");
				_msg = Util.GetXmlNodeData(doc.FirstChild, "msg");
				_command = Util.GetXmlNodeData(doc.FirstChild, "cmd");
				_url = Util.GetXmlNodeData(doc.FirstChild, "url");
				_icon = Util.HexString2ByteArray(Util.GetXmlNodeData(doc, "/alert/icon"));
				_duration = Util.GetXmlNodeData(doc.FirstChild, "duration", 10000);

				XmlNodeList recipients = doc.SelectNodes("/alert/recipients/recipient");
				foreach (XmlNode node in recipients)
				{
					// Names are added to the existing list, after any already in it.
					_recipients.Add(node.InnerText);
				}
			}
			catch (System.Exception x) { Logger.WriteLog(x.Message, Logger.LogLevel.ERROR); Logger.WriteLog(x.StackTrace, Logger.LogLevel.ERROR); }
		}
	}
}

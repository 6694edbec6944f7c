/*
 * Holds a login and password pair and converts it to and from a credentials XML element with login
 * and psw children. The members are virtual, so a subclass can change how the pair is stored or
 * laid out in XML.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using FenviVo.Generic;

namespace FenviVo.Common
{
	public class Credentials
	{
		// Constructors
		public Credentials()
		{
		}
		
		public Credentials(string login, string password)
		{
			_login = login;
			_password = password;
		}

		public Credentials(string xml)
		{
			FromXmlNode(xml);
		}
		
		// PUBLIC METHODS
		public virtual string Login
		{
			get
			{
				return _login;
			}
			
			set
			{
				_login = value;
			}
		}
		
		public virtual string Password
		{
			get
			{
				return _password;
			}
			
			set
			{
				_password = value;
			}
		}
		
		public override string ToString()
		{
			// The formatted text contains the password exactly as stored.
			return string.Format("Credentials:login={0};password={1}", _login, _password);
		}
		
		public virtual bool ToXmlNode(XmlDocument doc, XmlNode parent)
		{
			try
			{
				XmlNode root = doc.CreateElement("credentials");
				parent.AppendChild(root);

				XmlNode child = null;

				child = doc.CreateElement("login");
				child.InnerText = Login; 
				root.AppendChild(child);
				
				child = doc.CreateElement("psw");
				child.InnerText = Password; 
				root.AppendChild(child);

				return true;
			}
			catch(Exception e)
			{
				Logger.WriteLog(e.Message, Logger.LogLevel.ERROR);
				Logger.WriteLog(e.StackTrace, Logger.LogLevel.ERROR);
				
				return false;
			}			
		}
		
		/// <summary>
		/// Reads login and psw under the document's first child. On an error the exception is only
		/// logged, and each field keeps the value it had before the failing step, which is the
		/// empty-string default when called from the constructor.
		/// </summary>
		protected virtual void FromXmlNode(string xml)
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				
				doc.LoadXml(xml);

				_login = Util.GetXmlNodeData(doc.FirstChild,"login");
				_password = Util.GetXmlNodeData(doc.FirstChild,"psw");
			}
			catch(Exception e)
			{
				Logger.WriteLog(e.Message, Logger.LogLevel.ERROR);
				Logger.WriteLog(e.StackTrace, Logger.LogLevel.ERROR);
			}		
		}
		
		protected string _login = "";
		protected string _password = "";
	}
}

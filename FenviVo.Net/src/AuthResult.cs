/*
 * Carries the outcome of an authentication attempt: a login, a success or failure flag, and error
 * text. Serialize puts the base header first and a UTF-8 XML body after it, shaped as a data
 * element with login, type and error children. The byte[] constructor runs DeSerialize, which lets
 * the base class read the header and then hands every remaining byte to XmlToData. The result of
 * XmlToData becomes _isValid. The login is lower-cased on the way in, and a missing type reads
 * back as failure.
 */
using System;
using System.Xml;
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
	/// <summary>
	/// Summary description for AuthResult.
	/// </summary>
	public class AuthResult : NetMessage
	{
		#region Public Types
        public enum eType : int
		{
			success,
			failure
		}
		#endregion

		#region Member Variables
		protected string _login = null;
        /// <summary>
        /// Starts as failure, so a message whose body never parses does not report success.
        /// </summary>
        protected eType _type = eType.failure;
		protected string _error = "";
		#endregion 

		#region Constructors
		public AuthResult(byte[] msg)
		{
			DeSerialize(eSerializationVersion.v1, msg);
		}

        public AuthResult(eOriginatorType originatorType, string login, eType type, string error) : base(NetMessage.ID_AUTH_RESULT, originatorType)
		{
			_login = login;
			_type = type;
			_error = error;
		}
		#endregion
		#region Protected Methods

		/// <summary>
		/// Returns the position just after the base header, not after the XML body, when the header
		/// parses and at least one body byte follows. Otherwise it returns -1 and does not touch
		/// _isValid.
		/// </summary>
		protected override int DeSerialize(eSerializationVersion version, byte[] msg) 
		{
			int pos = base.DeSerialize(version, msg);
			if(pos > 0 && (msg.Length - pos) > 0) 
			{
				_isValid = XmlToData(msg, pos, msg.Length - pos);
				return pos;
			}
			return -1;
		}

		public override byte[] Serialize(eSerializationVersion version)
		{
			byte[] header, data, payload;
			int pos = 0;

			// The header goes first and the XML takes the whole rest of the payload, which is why
			// DeSerialize reads msg.Length - pos bytes as the body.
			header = base.Serialize(version);
			data = DataToXml();

			payload = new byte[header.Length + data.Length];
			Util.CopyArray(header, 0, payload, pos, header.Length);
			pos += header.Length;

			Util.CopyArray(data, 0, payload, pos, data.Length);
			pos += data.Length;

			return payload;
		}

		protected byte[] DataToXml()
		{
			try
			{
				XmlDocument xmlDoc = new XmlDocument();

				xmlDoc.LoadXml("<data></data>");

				XmlNode node = xmlDoc.CreateElement("login");
				node.InnerText = _login;
				xmlDoc.DocumentElement.AppendChild(node);
				node = xmlDoc.CreateElement("type");
				// The enum is written by name, "success" or "failure", because XmlToData reads it
				// back with Enum.Parse.
				node.InnerText = _type.ToString();
				xmlDoc.DocumentElement.AppendChild(node);
				node = xmlDoc.CreateElement("error");
				node.InnerText = _error;
				xmlDoc.DocumentElement.AppendChild(node);

				return System.Text.Encoding.UTF8.GetBytes(xmlDoc.OuterXml);
			}
			catch(Exception e)
			{
				Console.WriteLine("### " + e.Message);
				return null;
			}
		}
		protected bool XmlToData(byte[] raw, int index, int count)
		{
			try
			{
				XmlDocument xmlDoc = new XmlDocument();
				// With no resolver, XmlDocument fetches no external DTDs or entities named in the
				// received text.
				xmlDoc.XmlResolver = null;
				string data = System.Text.Encoding.UTF8.GetString(raw, index, count);

				xmlDoc.LoadXml(data);
				// A login sent as "AdminUser" is stored as "adminuser", and a missing login
				// becomes an empty string.
				_login = Util.GetXmlNodeData(xmlDoc.DocumentElement, "login", "").ToLower();
				// Parsing ignores case, so "SUCCESS" is accepted. A missing element falls back to
				// "failure". An unknown name throws, and the catch returns false, which leaves the
				// message invalid.
				_type = (eType)Enum.Parse(typeof(eType), Util.GetXmlNodeData(xmlDoc.DocumentElement, "type", eType.failure.ToString()), true);
				_error = Util.GetXmlNodeData(xmlDoc.DocumentElement, "error", "");
				return true;
			}
			catch(Exception e)
			{
				Console.WriteLine("### " + e.Message);
			}
			return false;
		}
		#endregion
		#region Public Methods

		public string Login
		{
			get { return _login;}
		}
		public eType Result
		{
			get { return _type;}
		}
		public string Error
		{
			get { return _error;}
		}
		#endregion
	}
}

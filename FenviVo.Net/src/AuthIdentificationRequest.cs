/*
 * Carries a login and a client Version after the three-byte NetMessage header, as UTF-8 XML of the
 * form <data><login>…</login><version>major.minor</version></data>. Serialize appends the XML to
 * the header, and the byte[] constructor parses both back. A parse failure is written to the
 * console and leaves IsValid false.
 */
using System;
using System.Xml;
using System.Text;

namespace FenviVo.Net
{
	public class AuthIdentificationRequest : NetMessage
	{
		protected Version _version = null;
		protected string _login = null;


		public AuthIdentificationRequest(byte[] msg)
		{
			DeSerialize(Common.eSerializationVersion.v1, msg);
		}

		public AuthIdentificationRequest(Common.eOriginatorType originatorType, Version version, string login) : base(ID_AUTH_IDENTIFICATION_REQUEST, originatorType)
		{
			_version = version;
			_login = login;
		}

		protected override int DeSerialize(Common.eSerializationVersion version, byte[] msg)
		{
			int pos = base.DeSerialize(version, msg);
			// Requires the three-byte header to be read and at least one byte of XML to remain.
			if (pos > 0 && (msg.Length - pos) > 0)
			{
				_isValid = XmlToData(msg, pos, msg.Length - pos);
				return pos;
			}
			return -1;
		}

		public override byte[] Serialize(Common.eSerializationVersion version)
		{
			byte[] raw = base.Serialize(version);
			byte[] data = DataToXml();

			byte[] ret = new byte[raw.Length + data.Length];
			int idx = 0;
			Generic.Util.CopyArray(raw, 0, ret, idx, raw.Length);
			idx += raw.Length;
			Generic.Util.CopyArray(data, 0, ret, idx, data.Length);
			idx += data.Length;
			return ret;
		}

		protected byte[] DataToXml()
		{
			try
			{
				XmlDocument xmldoc = new XmlDocument();

				xmldoc.LoadXml(String.Format("<{0}></{1}>", "data", "data"));
				XmlNode tempNode = xmldoc.CreateElement("login");
				tempNode.InnerText = _login;
				xmldoc.DocumentElement.AppendChild(tempNode);
				tempNode = xmldoc.CreateElement("version");
				tempNode.InnerText = _version.ToString(2);
				xmldoc.DocumentElement.AppendChild(tempNode);

				return Encoding.UTF8.GetBytes(xmldoc.OuterXml);
			}
			catch (Exception e)
			{
				Console.WriteLine("### " + e.Message);
				return null;
			}
		}

		protected bool XmlToData(byte[] raw, int index, int count)
		{
			try
			{
				XmlDocument xmldoc = new XmlDocument();
				// With no resolver set, external DTDs or entities named in the received text are
				// not fetched.
				xmldoc.XmlResolver = null;

				string data = Encoding.UTF8.GetString(raw, index, count);
				xmldoc.LoadXml(data);

				// The login is lowercased on receipt, for example "Bob" becomes "bob".
				_login = Generic.Util.GetXmlNodeData(xmldoc.DocumentElement, "login", "").ToLower();
				// A missing version element falls back to "1.0". Text that Version cannot parse
				// throws, is caught below, and makes the method return false.
				_version = new Version(Generic.Util.GetXmlNodeData(xmldoc.DocumentElement, "version", "1.0"));	

				return true;
			}
			catch (Exception e)
			{
				Console.WriteLine("### " + e.Message);
			}
			return false;
		}

		public string Login
		{
			get { return _login; }
		}

		public Version Version
		{
			get { return _version; }
		}

	}
}

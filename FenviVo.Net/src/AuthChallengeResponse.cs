/*
 * Carries a login and a response byte array after the three-byte NetMessage header, as UTF-8 XML
 * of the form <data><login>…</login><response>hex</response></data>. Serialize builds that XML and
 * appends it to the header. The byte[] constructor parses the header, then the XML, and logs an
 * INFO line once both fields are read. A failed parse is written to the console and leaves IsValid
 * false.
 */
using System;
using System.Xml;
using System.Text;

namespace FenviVo.Net
{
	public class AuthChallengeResponse : NetMessage
	{
		protected string _login = null;
		protected byte[] _response = null;


		public AuthChallengeResponse(byte[] msg)
		{
			DeSerialize(Common.eSerializationVersion.v1, msg);
		}

		public AuthChallengeResponse(Common.eOriginatorType originatorType, string login, byte[] response) : base(ID_AUTH_CHALLENGE_RESPONSE, originatorType)
		{
			_login = login;
			_response = response;
		}

		protected override int DeSerialize(Common.eSerializationVersion version, byte[] msg)
		{
			int pos = base.DeSerialize(version, msg);
			// Requires the base to have read the three header bytes and at least one byte of XML
			// to follow.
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
				// The InnerText setter escapes markup characters, so a login containing '<' or '&'
				// still yields well-formed XML.
				tempNode.InnerText = _login;
				xmldoc.DocumentElement.AppendChild(tempNode);
				tempNode = xmldoc.CreateElement("response");
				tempNode.InnerText = Generic.Util.ByteArray2HexString(_response);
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

				// The login and the hex text are lowercased before use. For example, "Bob" is
				// stored as "bob".
				_login = Generic.Util.GetXmlNodeData(xmldoc.DocumentElement, "login", "").ToLower();
				_response = Generic.Util.HexString2ByteArray(Generic.Util.GetXmlNodeData(xmldoc.DocumentElement, "response", "").ToLower());

				// Runs only after both fields were converted without throwing, so it marks a fully
				// parsed response.
				Generic.Logger.WriteLog("b64 challenge response received", Generic.Logger.LogLevel.INFO);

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

		public byte[] Response
		{
			get { return _response; }
		}

	}
}

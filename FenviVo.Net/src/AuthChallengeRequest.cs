/*
 * Carries a login and a challenge byte array after the three-byte NetMessage header, as UTF-8 XML
 * of the form <data><login>…</login><challenge>hex</challenge></data>. The field constructor
 * prepares a message for sending, and Serialize appends the XML to the header. The byte[]
 * constructor parses the header and then the XML. A failed parse is logged to the console and
 * leaves IsValid false.
 */
using System;
using System.Xml;
using System.Text;

namespace FenviVo.Net
{
	public class AuthChallengeRequest : NetMessage
	{
		protected string _login = null;
		protected byte[] _challenge = null;


		public AuthChallengeRequest(byte[] msg)
		{
			DeSerialize(Common.eSerializationVersion.v1, msg);
		}

		public AuthChallengeRequest(Common.eOriginatorType originatorType, string login, byte[] challenge) : base(ID_AUTH_CHALLENGE_REQUEST, originatorType)
		{
			_login = login;
			_challenge = challenge;
		}

		protected override int DeSerialize(Common.eSerializationVersion version, byte[] msg)
		{
			int pos = base.DeSerialize(version, msg);
			// Success needs the base to consume the three header bytes and at least one byte to
			// remain for the XML.
			if (pos > 0 && (msg.Length - pos) > 0)
			{
				_isValid = XmlToData(msg, pos, msg.Length - pos);
				// Returns the header length, not the end of the XML, so the outcome of the XML
				// parse is seen only through IsValid.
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

				// Loading "<data></data>" creates the root element that every field is appended
				// under.
				xmldoc.LoadXml(String.Format("<{0}></{1}>", "data", "data"));
				XmlNode tempNode = xmldoc.CreateElement("login");
				tempNode.InnerText = _login;
				xmldoc.DocumentElement.AppendChild(tempNode);
				tempNode = xmldoc.CreateElement("challenge");
				tempNode.InnerText = Generic.Util.ByteArray2HexString(_challenge);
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

				// Both values are lowercased on receipt, so a login sent as "Bob" reads as "bob".
				// The argument "" is passed as the fallback for a missing element.
				_login = Generic.Util.GetXmlNodeData(xmldoc.DocumentElement, "login", "").ToLower();
				_challenge = Generic.Util.HexString2ByteArray(Generic.Util.GetXmlNodeData(xmldoc.DocumentElement, "challenge", "").ToLower());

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

		public byte[] Challenge
		{
			get { return _challenge; }
		}

	}
}

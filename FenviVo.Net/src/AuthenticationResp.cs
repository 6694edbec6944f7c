/*
 * Carries an authentication result and a description after the three-byte NetMessage header, as
 * UTF-8 XML of the form <data><auth_res>number</auth_res><descr>text</descr></data>. The two
 * sending constructors set the result, with or without a description. Serialize appends the XML to
 * the header, and the byte[] constructor parses it back. A parse failure is written to the console
 * and leaves IsValid false.
 */
using System;
using System.Text;
using System.Xml;

namespace FenviVo.Net
{
	/// <summary>
	/// Login result, sent as the numeric enum value plus a description. The default result is
	/// rAccessDenied.
	/// </summary>
	public class AuthenticationResp : NetMessage
	{
		private Common.eAuthenticationResult _authResult = Common.eAuthenticationResult.rAccessDenied;
		private string _errorDescription = "";

		public AuthenticationResp(Common.eOriginatorType originatorType, Common.eAuthenticationResult authResult, string errorDescription) : base(ID_AUTHENTICATION_RESP, originatorType)
		{
			_authResult = authResult;
			_errorDescription = errorDescription;
		}
		/// <summary>
		/// This overload leaves the description as "".
		/// </summary>
		public AuthenticationResp(Common.eOriginatorType originatorType, Common.eAuthenticationResult authResult) : base(ID_AUTHENTICATION_RESP, originatorType)
		{
			_authResult = authResult;
		}

		public AuthenticationResp(byte[] msg)
		{
			this.DeSerialize(Common.eSerializationVersion.v1, msg);
		}

		protected override int DeSerialize(Common.eSerializationVersion version, byte[] msg)
		{
			int pos = base.DeSerialize(version, msg);
			// Requires the base to read the three header bytes and at least one byte of XML to
			// follow.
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
				XmlNode tempNode = null;

				tempNode = xmldoc.CreateElement("auth_res");
				// The enum goes out as its numeric value cast to byte, written as decimal text.
				// For example, a member whose value is 3 is written as "3".
				tempNode.InnerText = ((byte)_authResult).ToString();
				xmldoc.DocumentElement.AppendChild(tempNode);

				tempNode = xmldoc.CreateElement("descr");
				tempNode.InnerText = _errorDescription;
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

				// FirstChild is the data element only when nothing, such as an XML declaration,
				// comes before it. DataToXml emits no declaration, so its own output parses this
				// way.
				XmlNode root = xmldoc.FirstChild;

				// A missing auth_res element falls back to rAccessDenied, so an incomplete reply
				// reads as a denial.
				this._authResult = (Common.eAuthenticationResult)Generic.Util.GetXmlNodeData(root, "auth_res", (byte)Common.eAuthenticationResult.rAccessDenied);
				// The two-argument overload is used for descr, so no fallback value is supplied
				// for a missing description.
				this._errorDescription = Generic.Util.GetXmlNodeData(root,"descr");

				return true;
			}
			catch (Exception e)
			{
				Console.WriteLine("### " + e.Message);
			}
			return false;
		}

		public string ErrorDescription
		{
			get { return this._errorDescription; }
		}

		public Common.eAuthenticationResult Result
		{
			get { return this._authResult; }
		}

		public override string ToString()
		{
			// The result is formatted through the enum, so it prints as the member name rather
			// than the number sent on the wire.
			return string.Format("AuthenticationResp:{0}:auth_result={1}:err_descr={2}", base.ToString(),_authResult,_errorDescription);
		}

	}

}

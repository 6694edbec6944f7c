/*
 * Carries a Common.UserInfo (login, password, GUID) after the three-byte NetMessage header, as
 * UTF-8 XML of the form <data><user_inf><login/><psw/><guid/></user_inf></data>. Serialize builds
 * that XML from the stored user, and the byte[] constructor rebuilds a UserInfo from it. A parse
 * failure is written to the console and leaves IsValid false.
 */
using System;
using System.Text;
using System.Xml;

namespace FenviVo.Net
{
	public class AuthenticationReq : NetMessage
	{
		private Common.UserInfo _user = null;

		public AuthenticationReq(Common.eOriginatorType originatorType, Common.UserInfo user) : base(ID_AUTHENTICATION_REQ, originatorType)
		{
			_user = user;
		}

		public AuthenticationReq(byte[] msg)
		{
			this.DeSerialize(Common.eSerializationVersion.v1, msg);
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
				// The fields sit one level deeper, under user_inf, and the absolute paths in
				// XmlToData depend on this layout.
				XmlNode userNode = xmldoc.CreateElement("user_inf");
				xmldoc.DocumentElement.AppendChild(userNode);

				XmlNode tempNode = null;
				tempNode = xmldoc.CreateElement("login");
				tempNode.InnerText = _user.Login;
				userNode.AppendChild(tempNode);

				tempNode = xmldoc.CreateElement("psw");
				tempNode.InnerText = _user.Password;
				userNode.AppendChild(tempNode);

				tempNode = xmldoc.CreateElement("guid");
				// The GUID is written in upper case, for example
				// "0F8FAD5B-D9CB-469F-A165-70867728950E". new Guid accepts either case when it is
				// read back.
				tempNode.InnerText = _user.Guid.ToString().ToUpper();
				userNode.AppendChild(tempNode);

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

				// The paths are absolute, so the root must be named data. Unlike the challenge
				// messages, the login is not lowercased here. A malformed guid makes new Guid
				// throw, which is caught, returns false, and leaves _user unchanged.
				this._user = new Common.UserInfo(
					Generic.Util.GetXmlNodeData(xmldoc, "/data/user_inf/login"),
					Generic.Util.GetXmlNodeData(xmldoc, "/data/user_inf/psw"),
					new Guid(Generic.Util.GetXmlNodeData(xmldoc, "/data/user_inf/guid")));

				return true;
			}
			catch (Exception e)
			{
				Console.WriteLine("### " + e.Message);
			}

			return false;
		}

		public Common.UserInfo User
		{
			get { return this._user; }
		}

		public override string ToString()
		{
			return string.Format("AuthenticationReq:{0}:user={1}", base.ToString(), _user.Login);
		}
	}
}

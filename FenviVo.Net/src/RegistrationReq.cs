using System;
using System.Text;
using System.Xml;
using FenviVo.Generic;
using FenviVo.Common;

namespace FenviVo.Net
{
	/// <summary>
	/// Registration request carrying a UserInfo inside a data root.
	/// </summary>
	public class RegistrationReq : NetMessage
	{
		UserInfo _user = null;

		/// <summary>
		/// Class Constructor
		/// <para/>
		/// <param name="originatorType"></param>
		/// <param name="user"></param>
		/// </summary>
		public RegistrationReq( FenviVo.Common.eOriginatorType originatorType,
                                UserInfo user )
			: base(NetMessage.ID_REGISTRATION_REQ, originatorType)
		{
			_user = user;
		}
		/// <summary>
		/// Deserializes this object
		/// <para/>
		/// <param name="msg"></param>
		/// </summary>
		public RegistrationReq(byte[] msg)
		{
			DeSerialize(eSerializationVersion.v1, msg);
		}

		/// <summary>
		/// This function overrides base class functionality
		/// <para/>
		/// Performs the deserialization of this object out of an array of bytes
		/// <param name="version"></param>
		/// <param name="msg"></param>
		/// <returns></returns>
		protected override int DeSerialize(eSerializationVersion version, byte[] msg)
		{
			int index = base.DeSerialize(version, msg);

			if (index > 0 && msg.Length - index > 0)
			{
				_isValid = XmlToData(msg, index, msg.Length - index);
				return index;
			}
			return -1;
		}

		/// <summary>
		/// Serializes this object
		/// </summary>
		public override byte[] Serialize(eSerializationVersion version)
		{
			byte[] baseArray = base.Serialize(version);
			byte[] dataArray = this.DataToXml();

			byte[] resp = new byte[baseArray.Length + dataArray.Length];
			int index = 0;

			Util.CopyArray(baseArray, 0, resp, index, baseArray.Length);
			index += baseArray.Length;

			Util.CopyArray(dataArray, 0, resp, index, dataArray.Length);
			index += dataArray.Length;

			return resp;
		}

		/// <summary>
		/// Convert object data to XML format
		/// <para/>
		/// <returns></returns>
		/// </summary>
		protected byte[] DataToXml()
		{
			try
			{
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.LoadXml(string.Format("<{0}></{1}>", "data", "data"));

				// A null user throws here, DataToXml returns null, and Serialize then fails.
				_user.ToXmlNode(xmlDoc, xmlDoc.DocumentElement);

				return Encoding.UTF8.GetBytes(xmlDoc.OuterXml);
			}
			catch (Exception se)
			{
				System.Console.WriteLine("### " + se.Message);
				return null;
			}
		}

		/// <summary>
		/// Convert XML formated data to class member data
		/// <para/>
		/// <param name="raw"></param>
		/// <param name="index"></param>
		/// <param name="count"></param>
		/// <returns></returns>
		/// </summary>
		protected bool XmlToData(byte[] raw, int index, int count)
		{
			try
			{
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.XmlResolver = null;
				string str = Encoding.UTF8.GetString(raw, index, count);
				xmlDoc.LoadXml(str);

				// Only the first user_inf child is used; any later ones are ignored.
				foreach (XmlNode node in xmlDoc.DocumentElement)
				{
					if (node.Name.Equals("user_inf"))
					{
						_user = new UserInfo(node.OuterXml);
						return true;
					}
				}
			}
			catch (Exception se)
			{
				System.Console.WriteLine("### " + se.Message);
			}
			// Reached both on a parse error and when no user_inf element exists; either way the
			// message is invalid.
			return false;
		}

		/// <summary>
		/// Accessor
		/// </summary>
		public UserInfo User
		{
			get { return _user; }
		}

		/// <summary>
		/// This function overrides base class functionality
		/// <para/>
		/// </summary>
		public override string ToString()
		{
			return String.Format("RegistrationReq:{0}:user={1}",
									base.ToString(), _user);
		}
	}
}

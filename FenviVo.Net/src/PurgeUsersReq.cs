using System;
using System.Text;
using System.Xml;
using System.Collections;
using FenviVo.Generic;
using FenviVo.Common;

namespace FenviVo.Net
{
	/// <summary>
	/// Request to purge users by login name, sent as a user_lst payload.
	/// </summary>
	public class PurgeUsersReq : NetMessage
	{
		private ArrayList _userList = null;

		/// <summary>
		/// Class Constructor
		/// </summary>
		public PurgeUsersReq(FenviVo.Common.eOriginatorType originatorType,
							   ArrayList userList)
			: base(NetMessage.ID_PURGE_USERS_REQ, originatorType)
		{
			_userList = userList;
		}

		/// <summary>
		/// Deserializes this object
		/// </summary>
		public PurgeUsersReq(byte[] msg)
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
				// A malformed payload still marks the message valid, just with an empty user list.
				_userList = XmlToUserList(msg, index, msg.Length - index);
				_isValid = true;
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
			byte[] userArray = this.UserListToXml();

			byte[] resp = new byte[baseArray.Length + userArray.Length];
			int index = 0;

			Util.CopyArray(baseArray, 0, resp, index, baseArray.Length);
			index += baseArray.Length;

			Util.CopyArray(userArray, 0, resp, index, userArray.Length);
			index += userArray.Length;

			return resp;
		}

		/// <summary>
		/// Accessor
		/// </summary>
		public ArrayList UserList
		{
			get { return _userList; }
		}

		/// <summary>
		/// This function overrides base class functionality
		/// <para/>
		/// </summary>
		public override string ToString()
		{
			return string.Format("PurgeUsersReq:{0},users_count={1}", base.ToString(), _userList.Count);
		}

		/// <summary>
		/// Convert user list to XML format.
		/// <returns></returns>
		private byte[] UserListToXml()
		{
			try
			{
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.LoadXml(string.Format("<{0}></{1}>", "user_lst", "user_lst"));

				// Items must be strings; any other type throws an invalid cast and the payload
				// becomes null.
				foreach (string user in _userList)
				{
					XmlNode node = xmlDoc.CreateElement("login");
					node.InnerText = user;
					xmlDoc.DocumentElement.AppendChild(node);
				}

				return Encoding.UTF8.GetBytes(xmlDoc.OuterXml);
			}
			catch (Exception se)
			{
				System.Console.WriteLine("### " + se.Message);
				return null;
			}
		}

        /// <summary>
        /// Convert XML data to list of user login names
        /// <param name="raw"></param>
        /// <returns></returns>
        private ArrayList XmlToUserList(byte[] raw, int index, int count)
        {
            ArrayList userList = new ArrayList();
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                string str = Encoding.UTF8.GetString(raw, index, count);
                xmlDoc.LoadXml(str);

                XmlNodeList xmlNodeList = xmlDoc.SelectNodes("/user_lst/login");

                foreach (XmlNode n in xmlNodeList)
                {
                    // Only the text content is kept, so an empty login element adds an empty
                    // string.
                    userList.Add(n.InnerText);
                }
            }
            catch (Exception se)
            {
                System.Console.WriteLine("### " + se.Message);
            }
            return userList;
        }
	}
}

using System;
using System.Text;
using System.Xml;
using System.Collections;
using FenviVo.Generic;
using FenviVo.Common;

namespace FenviVo.Net
{
	/// <summary>
	/// Request to purge a set of clients, sent as a client_lst payload of client elements.
	/// </summary>
	public class PurgeClientsReq : NetMessage
	{
		private ArrayList _clientList = null;

		/// <summary>
		/// Class Constructor
		/// </summary>
		public PurgeClientsReq(FenviVo.Common.eOriginatorType originatorType,
							   ArrayList clientList)
			: base(NetMessage.ID_PURGE_CLIENTS_REQ, originatorType)
		{
			_clientList = clientList;
		}

		/// <summary>
		/// Deserializes this object
		/// </summary>
		public PurgeClientsReq(byte[] msg)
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
				// Parse errors are caught inside and give an empty list, yet the message is still
				// flagged valid.
				_clientList = XmlToClientList(msg, index, msg.Length - index);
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
			byte[] clientArray = this.ClientListToXml();

			byte[] resp = new byte[baseArray.Length + clientArray.Length];
			int index = 0;

			Util.CopyArray(baseArray, 0, resp, index, baseArray.Length);
			index += baseArray.Length;

			Util.CopyArray(clientArray, 0, resp, index, clientArray.Length);
			index += clientArray.Length;

			return resp;
		}

		/// <summary>
		/// Accessor
		/// </summary>
		public ArrayList ClientList
		{
			get { return _clientList; }
		}

		/// <summary>
		/// This function overrides base class functionality
		/// <para/>
		/// </summary>
		public override string ToString()
		{
			// Throws when the list is null, as happens when the constructor receives null.
			return string.Format("PurgeClientsReq:{0},clients_count={1}", base.ToString(), _clientList.Count);
		}

		/// <summary>
		/// Convert client list to XML format.
		/// <returns></returns>
		private byte[] ClientListToXml()
		{
			try
			{
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.LoadXml(string.Format("<{0}></{1}>", "client_lst", "client_lst"));

				// Each item must be a ClientInfo; a null list or a wrong item type makes the
				// payload null.
				foreach (ClientInfo cltInfo in _clientList)
				{
					// FirstChild is the root here only because the document was built with no
					// declaration.
					cltInfo.ToXmlNode(xmlDoc, xmlDoc.FirstChild);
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
        /// Convert XML data to list of client info
        /// <param name="raw"></param>
        /// <returns></returns>
        private ArrayList XmlToClientList(byte[] raw, int index, int count)
        {
            ArrayList clientList = new ArrayList();
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                string str = Encoding.UTF8.GetString(raw, index, count);
                xmlDoc.LoadXml(str);
               
                XmlNodeList xmlNodeList = xmlDoc.SelectNodes("/client_lst/client");

                foreach (XmlNode n in xmlNodeList)
                {
                    if (n.Name.Equals("client"))
                    {
                        clientList.Add(new ClientInfo(n.OuterXml));
                    }
                }
            }
            catch (Exception se)
            {
                System.Console.WriteLine("### " + se.Message);
            }
            return clientList;
        }
	}
}

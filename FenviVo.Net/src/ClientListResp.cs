/*
 * Answers a client list request with a list of ClientInfo objects as XML under a client_lst root.
 * ClientListToXml asks each ClientInfo to append its own node through ToXmlNode. XmlToClientList
 * picks every client element directly under client_lst and builds a ClientInfo from that element's
 * outer XML. DeSerialize sets _isValid to true whenever a body follows the header. If the XML
 * breaks partway, XmlToClientList returns the clients read so far, or an empty list.
 */
using System;
using System.Collections;
using System.Xml;
using FenviVo.Common;
using FenviVo.Generic;


namespace FenviVo.Net
{
	/// <summary>
	/// Summary description for ClientListResp.
	/// </summary>
	public class ClientListResp : NetMessage
	{
        #region Member Variables
        /// <summary>
        /// Holds ClientInfo items. ClientListToXml's foreach casts every element to ClientInfo.
        /// </summary>
        private ArrayList _clientList = null;
        #endregion 

        #region Constructors
        public ClientListResp(eOriginatorType originatorType, ArrayList clientList) : base(NetMessage.ID_CLIENT_LIST_RESP, originatorType)
        {
            _clientList = clientList;
        }

        public ClientListResp(byte[] msg)
        {
            DeSerialize(eSerializationVersion.v1, msg);
        }
        #endregion
        #region Protected Methods

        /// <summary>
        /// Returns the header end position when a body follows it, or -1 otherwise. Parse trouble
        /// only shortens the list.
        /// </summary>
        protected override int DeSerialize(eSerializationVersion version, byte[] msg)
        {
            int pos = base.DeSerialize(version, msg);
            if (pos > 0 && (msg.Length - pos) > 0)
            {
                _clientList = XmlToClientList(msg, pos, msg.Length - pos);
                _isValid = true;
                return pos;
            }
            return -1;
        }

        public override byte[] Serialize(eSerializationVersion version)
        {
            byte[] header, clients, payload;
            int pos = 0;

            header = base.Serialize(version);
            clients = ClientListToXml();

            payload = new byte[header.Length + clients.Length];
            Util.CopyArray(header, 0, payload, pos, header.Length);
            pos += header.Length;

            Util.CopyArray(clients, 0, payload, pos, clients.Length);
            pos += clients.Length;

            return payload;
        }
        #endregion
        #region Public Methods

        public ArrayList ClientList
        {
            get { return _clientList; }
        }
        public override string ToString()
        {
            // Reads Count directly, so _clientList must be set by the constructor or by a parse.
            return "ClientListResp:" + base.ToString() + ",clients=" + _clientList.Count;
        }
        #endregion
        #region Private Methods

        private byte[] ClientListToXml()
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();

                xmlDoc.LoadXml("<client_lst></client_lst>");
                foreach (ClientInfo client in _clientList)
                {
                    // The reader looks only for client elements directly under client_lst, so what
                    // ToXmlNode appends must use that name.
                    client.ToXmlNode(xmlDoc, xmlDoc.DocumentElement);
                }
                return System.Text.Encoding.UTF8.GetBytes(xmlDoc.OuterXml);
            }
            catch(Exception e)
            {
                Console.WriteLine("### " + e.Message);
                return null;
            }
        }
        private ArrayList XmlToClientList(byte[] raw, int index, int count)
        {
            // Created before the try block, so a caller always gets a list. A failure partway
            // through leaves the clients that were already added.
            ArrayList clients = new ArrayList();
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, external DTDs or entities named in the received text are not
                // fetched.
                xmlDoc.XmlResolver = null;
                string data = System.Text.Encoding.UTF8.GetString(raw, index, count);

                xmlDoc.LoadXml(data);
                XmlNodeList serNodes = xmlDoc.SelectNodes("/client_lst/client");
                foreach (XmlNode node in serNodes)
                {
                    // ClientInfo parses each client element from its own outer XML string.
                    ClientInfo client = new ClientInfo(node.OuterXml);
                    clients.Add(client);
                }
            }
            catch(Exception e)
            {
                Console.WriteLine("### " + e.Message);
            }
            return clients;
        }

        #endregion
    }
}

/*
 * Asks for a list of clients of one originator type. The sender's own type goes into the base
 * header, and the wanted type goes into an XML body as data/client_type holding the type's byte
 * value. Serialize and DeSerialize follow the same header-then-XML order. XmlToData sets the type
 * and reports success into _isValid.
 */
using System;
using System.Xml;
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
	/// <summary>
	/// Summary description for ClientListReq.
	/// </summary>
	public class ClientListReq : NetMessage
	{
        #region Member Variables
        /// <summary>
        /// Holds the kind of client the sender wants listed; it stays undefined until it is set or
        /// parsed.
        /// </summary>
        private eOriginatorType _clientType = eOriginatorType.undefined;
        #endregion

        #region Constructors
        /// <summary>
        /// The first argument names the sender in the header, and listType is the kind of client
        /// being asked for.
        /// </summary>
        public ClientListReq(eOriginatorType originatorType, eOriginatorType listType) : base(NetMessage.ID_CLIENT_LIST_REQ, originatorType)
        {
            _clientType = listType;
        }

        public ClientListReq(byte[] msg)
        {
            DeSerialize(eSerializationVersion.v1, msg);
        }
        #endregion
        #region Protected Methods

        /// <summary>
        /// Returns the position after the header when body bytes exist, or -1 otherwise.
        /// </summary>
        protected override int DeSerialize(eSerializationVersion version, byte[] msg)
        {
            int pos = base.DeSerialize(version, msg);
            if (pos > 0 && (msg.Length - pos) > 0)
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
                XmlNode node = xmlDoc.CreateElement("client_type");
                // The type is sent as its numeric byte value, which XmlToData casts back.
                node.InnerText = ((byte)_clientType).ToString();
                xmlDoc.DocumentElement.AppendChild(node);

                return System.Text.Encoding.UTF8.GetBytes(xmlDoc.OuterXml);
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
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                string data = System.Text.Encoding.UTF8.GetString(raw, index, count);

                xmlDoc.LoadXml(data);

                // The absolute path requires a root element named data. A missing value falls back
                // to byte 0 cast to eOriginatorType.
                _clientType = (eOriginatorType)Util.GetXmlNodeData(xmlDoc, "/data/client_type", (byte)0);

                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("### " + e.Message);
            }
            return false;
        }
        #endregion
        #region Public Methods

        public eOriginatorType ClientType
        {
            get { return _clientType; }
        }

        public override string ToString()
        {
            return "ClientListReq:" + base.ToString() + ";client_type=" + _clientType;
        }
        #endregion
    }
}

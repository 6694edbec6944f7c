/*
 * Reports a client's network endpoint together with a user-agent string. The body is an XML data
 * element holding an ip element, with addr and port inside it, and a ua element. Serialize puts
 * the header first and DataToXml's bytes after it. The byte[] constructor calls DeSerialize, which
 * passes the rest of the message to XmlToData. XmlToData reads with paths from the document node,
 * so the root element must be named data.
 */
using System;
using System.Net;
using System.Xml;
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
	/// <summary>
	/// Summary description for ClientIpReport.
	/// </summary>
	public class ClientIpReport : NetMessage
	{
        #region Member Variables
        /// <summary>
        /// Stays null until set by the constructor or a successful parse, and DataToXml reads it
        /// directly.
        /// </summary>
        private IPEndPoint _ip = null;
        private string _userAgent = "";
        #endregion

        #region Constructors
        public ClientIpReport(eOriginatorType originatorType, IPEndPoint ip, string ua) : base(NetMessage.ID_CLIENT_IP_REPORT, originatorType)
        {
            _ip = ip;
            _userAgent = ua;
        }

        public ClientIpReport(byte[] msg)
        {
            DeSerialize(eSerializationVersion.v1, msg);
        }
        #endregion
        #region Protected Methods

        /// <summary>
        /// Returns the header end position when a body follows it, or -1 otherwise.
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
                XmlNode node = null;

                XmlNode ipNode = xmlDoc.CreateElement("ip");
                xmlDoc.DocumentElement.AppendChild(ipNode);

                node = xmlDoc.CreateElement("addr");
                // The address is written in the text form IPAddress.Parse reads back, dotted for
                // IPv4 or colon form for IPv6.
                node.InnerText = _ip.Address.ToString();
                ipNode.AppendChild(node);

                node = xmlDoc.CreateElement("port");
                node.InnerText = _ip.Port.ToString();
                ipNode.AppendChild(node);

                node = xmlDoc.CreateElement("ua");
                node.InnerText = _userAgent;
                xmlDoc.DocumentElement.AppendChild(node);

                return System.Text.Encoding.UTF8.GetBytes(xmlDoc.OuterXml);
            }
            catch (Exception e)
            {
                Console.WriteLine("### " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns true only when both the endpoint and the user agent are read. Any exception is
        /// logged to the console and turns into false.
        /// </summary>
        protected bool XmlToData(byte[] raw, int index, int count)
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                string data = System.Text.Encoding.UTF8.GetString(raw, index, count);

                xmlDoc.LoadXml(data);

                // Paths begin at the document, so "data/ip/addr" depends on the root being data.
                // If address or port text fails to parse, the exception skips the assignment and
                // _ip keeps its previous value.
                _ip = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(Util.GetXmlNodeData(xmlDoc, "data/ip/addr")), int.Parse(Util.GetXmlNodeData(xmlDoc, "data/ip/port")));
                _userAgent = Util.GetXmlNodeData(xmlDoc, "data/ua");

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

        public IPEndPoint IP
        {
            get { return _ip; }
        }


        public string UserAgent
        {
            get { return _userAgent; }
        }

        public override string ToString()
        {
            // The IPEndPoint prints in its own address-and-port form.
            return "ClientIpReport:" + base.ToString() + ", ip: " + _ip + ", ua: " + _userAgent;
        }
        #endregion
    }
}

/*
 * Announces a newly added client by carrying one ClientInfo. DataToXml flattens selected
 * ClientInfo fields into a data element: login, auth, version, an ip element holding addr and
 * port, type as a number, last_seen as ticks, and tag when it is set. XmlToData reverses this. It
 * builds a fresh ClientInfo from address, port, type, time and login, then sets Authenticated, Tag
 * and Version on it. The byte[] constructor reaches XmlToData through DeSerialize, whose result
 * becomes _isValid.
 */
using System;
using System.Xml;
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
	/// <summary>
	/// Summary description for ClientAddedReport.
	/// </summary>
	public class ClientAddedReport : NetMessage
	{
		#region Member Variables
		/// <summary>
		/// Stays null until the constructor sets it or a parse succeeds. Serialize and ToString
		/// read through it.
		/// </summary>
		private ClientInfo _client = null;
		#endregion 

		#region Constructors
		public ClientAddedReport(eOriginatorType originatorType, ClientInfo client) : base(NetMessage.ID_CLIENT_ADDED, originatorType)
		{
			_client = client;
		}

		public ClientAddedReport(byte[] msg) 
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
			if(pos > 0 && (msg.Length - pos) > 0) 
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


        #endregion

        #region Public Methods


        public ClientInfo Client
        {
            get { return _client; }
        }


        public override string ToString()
        {
            return "ClientAddedReport:" + base.ToString() + ",client=" + _client;
        }
        #endregion
        #region Private Methods

        private byte[] DataToXml()
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                XmlNode node;

                xmlDoc.LoadXml("<data></data>");
                XmlNode root = xmlDoc.DocumentElement;

                node = xmlDoc.CreateElement("login");
                node.InnerText = _client.User;
                root.AppendChild(node);

                node = xmlDoc.CreateElement("auth");
                // Written as "True" or "False", the text bool produces.
                node.InnerText = _client.Authenticated.ToString();
                root.AppendChild(node);

                node = xmlDoc.CreateElement("version");
                node.InnerText = _client.Version.ToString();
                root.AppendChild(node);

                XmlNode ipNode = xmlDoc.CreateElement("ip");
                root.AppendChild(ipNode);

                node = xmlDoc.CreateElement("addr");
                node.InnerText = _client.IP.Address.ToString();
                ipNode.AppendChild(node);
                node = xmlDoc.CreateElement("port");
                node.InnerText = _client.IP.Port.ToString();
                ipNode.AppendChild(node);

                node = xmlDoc.CreateElement("type");
                // The type goes out as its numeric byte value, not its name, and XmlToData casts
                // that byte back to eOriginatorType.
                node.InnerText = ((byte)_client.Type).ToString();
                root.AppendChild(node);

                node = xmlDoc.CreateElement("last_seen");
                // Sending raw ticks lets new DateTime(ticks) rebuild the exact time without any
                // date formatting.
                node.InnerText = _client.LastSeen.Ticks.ToString();
                root.AppendChild(node);

                // The tag element is left out when Tag is null. On reading, a tag that comes back
                // as empty text is turned into null again.
                if(_client.Tag != null)
                {
                    node = xmlDoc.CreateElement("tag");
                    node.InnerText = _client.Tag.ToString();
                    root.AppendChild(node);
                }

                return System.Text.Encoding.UTF8.GetBytes(xmlDoc.OuterXml);
            }
            catch(Exception e)
            {
                Console.WriteLine("### " + e.Message);
                return null;
            }
        }

        private bool XmlToData(byte[] raw, int index, int count)
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                string data = System.Text.Encoding.UTF8.GetString(raw, index, count);

                xmlDoc.LoadXml(data);
                // IPAddress.Parse and int.Parse throw on bad addr or port text, and XmlToData then
                // returns false. A missing last_seen falls back to the receiver's current time,
                // and a missing type falls back to byte 0.
                _client = new ClientInfo(new System.Net.IPEndPoint(System.Net.IPAddress.Parse(Util.GetXmlNodeData(xmlDoc.DocumentElement, "ip/addr")), int.Parse(Util.GetXmlNodeData(xmlDoc.DocumentElement, "ip/port"))), (eOriginatorType)Util.GetXmlNodeData(xmlDoc.DocumentElement, "type", (byte)0), new DateTime(Util.GetXmlNodeData(xmlDoc.DocumentElement, "last_seen", DateTime.Now.Ticks)), Util.GetXmlNodeData(xmlDoc.DocumentElement, "login"));
                _client.Authenticated = Util.GetXmlNodeData(xmlDoc.DocumentElement, "auth", false);
                _client.Tag = (Util.GetXmlNodeData(xmlDoc.DocumentElement, "tag").Equals(""))? null : Util.GetXmlNodeData(xmlDoc.DocumentElement, "tag");
                // new Version throws on text without at least a major and minor part; for example,
                // "1" fails. Authenticated and Tag have already been set when this happens.
                _client.Version = new Version(Util.GetXmlNodeData(xmlDoc.DocumentElement, "version"));

                return true;
            }
            catch(Exception e)
            {
                Console.WriteLine("### " + e.Message);
            }
            return false;
        }
		#endregion
	}
}

/*
 * Reports two client handler counts, active and total, as the XML elements active and total after
 * the base header. Serialize writes the header and then DataToXml's bytes. The byte[] constructor
 * calls DeSerialize, which parses the body with XmlToData and stores the result in _isValid.
 */
using System;
using System.Xml;
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
	/// <summary>
	/// Summary description for ClientHandlerCountReport.
	/// </summary>
	public class ClientHandlerCountReport : NetMessage
	{
        #region Member Variables
        /// <summary>
        /// No range is enforced, and nothing checks that active stays at or below total.
        /// </summary>
        private int _active;
        private int _total;
        #endregion

        #region Constructors
        public ClientHandlerCountReport(eOriginatorType originatorType, int active, int total) : base(NetMessage.ID_CLIENT_HANDLER_COUNT_REPORT, originatorType)
        {
            _active = active;
            _total = total;
        }

        public ClientHandlerCountReport(byte[] msg)
        {
            DeSerialize(eSerializationVersion.v1, msg);
        }
        #endregion
        #region Protected Methods

        /// <summary>
        /// Returns the position after the header when body bytes follow it, or -1 otherwise.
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

            // The body takes everything after the header and has no length field of its own.
            payload = new byte[header.Length + data.Length];
            Util.CopyArray(header, 0, payload, pos, header.Length);
            pos += header.Length;

            Util.CopyArray(data, 0, payload, pos, data.Length);
            pos += data.Length;

            return payload;
        }

        /// <summary>
        /// Produces a data element holding active and total, each written as decimal text.
        /// </summary>
        protected byte[] DataToXml()
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                XmlNode node;

                xmlDoc.LoadXml("<data></data>");

                node = xmlDoc.CreateElement("active");
                node.InnerText = _active.ToString();
                xmlDoc.DocumentElement.AppendChild(node);

                node = xmlDoc.CreateElement("total");
                node.InnerText = _total.ToString();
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
                // With no resolver, no external DTDs or entities named in the received text are
                // fetched.
                xmlDoc.XmlResolver = null;
                string data = System.Text.Encoding.UTF8.GetString(raw, index, count);

                xmlDoc.LoadXml(data);

                // Each count falls back to 0 when absent, so a body holding only data parses as 0
                // and 0 and still counts as valid.
                _active = Util.GetXmlNodeData(xmlDoc.DocumentElement, "active", 0);
                _total = Util.GetXmlNodeData(xmlDoc.DocumentElement, "total", 0);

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


        public int Active
        {
            get { return _active; }
        }


        public int Total
        {
            get { return _total; }
        }


        /// <summary>
        /// Fields are separated by semicolons, for example ";active=3;total=10".
        /// </summary>
        public override string ToString()
        {
            return "ClientHandlerCountReport:" + base.ToString() + ";active=" + _active + ";total=" + _total;
        }
        #endregion
    }
}

/*
 * Carries a request to start a payment transaction: an invoice identifier, a user, a service type,
 * a service period and a fee. Serialize puts the NetMessage header first and appends a UTF-8 XML
 * body with five flat elements under <data>. The byte-array constructor runs DeSerialize, which
 * strips the header and calls XmlToData. XmlToData reads each element by an absolute path and
 * falls back to zero defaults for the numeric ones.
 */
using System;
using System.Text;
using System.Xml;

using FenviVo.Generic;
using FenviVo.Common;

namespace FenviVo.Net
{
    /// <summary>
    /// Class used for sending a transaction start request.
    /// </summary>
    public class StartTransactionReq : NetMessage
    {
        #region Private members
        private string _invoice = "";
        private string _user = "";
        /// <summary>
        /// Also the value kept if the constructor is not used and parsing fails before the service
        /// is read.
        /// </summary>
        private UserInfo.eServiceType _service = UserInfo.eServiceType.basic;
        private int _period = 0;
        private float _fee = 0;
        #endregion


        #region Construction

        /// <summary>
        /// The message ID is cast to ushort before it reaches the base.
        /// </summary>
        public StartTransactionReq(eOriginatorType originatorType, string invoice, string user,
            UserInfo.eServiceType service, int period, float fee) : base((ushort)NetMessage.ID_START_TRANSACTION_REQ, originatorType)
        {
            _invoice = invoice;
            _user = user;
            _service = service;
            _period = period;
            _fee = fee;
        }

        /// <summary>
        /// Parses as format v1. Check _isValid for the result.
        /// </summary>
        public StartTransactionReq(byte[] msg)
        {
            DeSerialize(eSerializationVersion.v1, msg);
        }


        protected override int DeSerialize(eSerializationVersion version, byte[] msg)
        {
            // Requires a header that parses and at least one body byte. On success it returns the
            // body start, otherwise -1.
            int offset = base.DeSerialize(version, msg);
            if (offset > 0 && msg.Length - offset > 0)
            {
                _isValid = XmlToData(msg, offset, msg.Length - offset);
                return offset;
            }
            return -1;
        }

        public override byte[] Serialize(eSerializationVersion version)
        {
            // The header bytes come first and the XML follows them, which is the layout
            // DeSerialize expects.
            byte[] baseArray = base.Serialize(version);
            byte[] dataArray = DataToXml();

            byte[] result = new byte[baseArray.Length + dataArray.Length];
            int baseIdx = 0;
            Util.CopyArray(baseArray, 0, result, baseIdx, baseArray.Length);
            baseIdx += baseArray.Length;
            Util.CopyArray(dataArray, 0, result, baseIdx, dataArray.Length);
            baseIdx += dataArray.Length;

            return result;
        }

        #endregion


        #region Private methods

        /// <summary>
        /// Writes invoice, user, service_type, serv_per and fee under a &lt;data&gt; root. It logs
        /// and returns null on any exception.
        /// </summary>
        protected byte[] DataToXml()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(string.Format("<{0}></{1}>", "data", "data"));

                /* <data>
                 *   <invoice>
                 *   <user>
                 *   <service_type>
                 *   <serv_per>
                 *   <fee>   
                 * </data>
                 * */

                XmlNode node = doc.CreateElement("invoice");
                node.InnerText = _invoice;
                doc.DocumentElement.AppendChild(node);

                node = doc.CreateElement("user");
                node.InnerText = _user;
                doc.DocumentElement.AppendChild(node);

                node = doc.CreateElement("service_type");
                // The service type is sent as its numeric byte value, not its name. XmlToData
                // reads it back as a byte.
                node.InnerText = ((byte)_service).ToString();
                doc.DocumentElement.AppendChild(node);

                node = doc.CreateElement("serv_per");
                node.InnerText = _period.ToString();
                doc.DocumentElement.AppendChild(node);

                node = doc.CreateElement("fee");
                node.InnerText = _fee.ToString();
                doc.DocumentElement.AppendChild(node);

                return Encoding.UTF8.GetBytes(doc.OuterXml);
            }
            catch (Exception exc)
            {
                Console.WriteLine(string.Format("### {0}", exc.Message));
                return null;
            }
        }

        /// <summary>
        /// Fills the five fields from the body. It returns true once all are read, or false after a
        /// logged exception.
        /// </summary>
        protected bool XmlToData(byte[] raw, int index, int count)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                string xmlStr = Encoding.UTF8.GetString(raw, index, count);
                doc.LoadXml(xmlStr);

                // These paths are absolute from the document, so the root element must be named
                // data or nothing is found.
                _invoice = Util.GetXmlNodeData(doc, "/data/invoice");
                _user = Util.GetXmlNodeData(doc, "/data/user");
                // A missing service_type falls back to byte 0, which is then cast to the enum.
                _service = (UserInfo.eServiceType)Util.GetXmlNodeData(doc, "/data/service_type", (byte)0);
                _period = Util.GetXmlNodeData(doc, "/data/serv_per", 0);
                // The 0.0 default is a double, so this read yields a double that is then narrowed
                // to float. For example, the text 2.5 becomes 2.5f.
                _fee = (float)Util.GetXmlNodeData(doc, "/data/fee", 0.0);

                return true;
            }
            catch (Exception exc)
            {
                Console.WriteLine(string.Format("### {0}", exc.Message));
            }
            return false;
        }

        #endregion


        #region Public properties

        public string Invoice
        {
            get { return _invoice; }
        }

        public string User
        {
            get { return _user; }
        }

        public UserInfo.eServiceType Service
        {
            get { return _service; }
        }

        public int Period
        {
            get { return _period; }
        }

        public float Fee
        {
            get { return _fee; }
        }

        #endregion


        #region Public methods
        public override string ToString()
        {
            return string.Format("StartTransactionReq:{0}; invoice={1}; user={2}; service={3}; period={4}; fee={5}",
                base.ToString(), Invoice, User, Service, Period, Fee);
        }
        #endregion
    }
}

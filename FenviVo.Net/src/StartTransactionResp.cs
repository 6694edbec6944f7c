/*
 * Carries the reply to a transaction start request. Its only payload is the invoice identifier.
 * Serialize puts the NetMessage header first and appends a <data><invoice>…</invoice></data> body
 * in UTF-8. On receipt, DeSerialize strips the header and XmlToData reads the invoice back by its
 * absolute path.
 */
using System;
using System.Text;
using System.Xml;

using FenviVo.Generic;
using FenviVo.Common;

namespace FenviVo.Net
{
    /// <summary>
    /// Class used for sending a transaction start response.
    /// </summary>
    public class StartTransactionResp : NetMessage
    {
        #region Private members
        private string _invoice = "";
        #endregion


        #region Construction

        /// <summary>
        /// The ID is cast to ushort for the base constructor, in the same way as
        /// StartTransactionReq.
        /// </summary>
        public StartTransactionResp(eOriginatorType originatorType, string invoice) : 
            base((ushort)NetMessage.ID_START_TRANSACTION_RESP, originatorType)
        {
            _invoice = invoice;
        }

        /// <summary>
        /// Parses as format v1. The result is recorded in _isValid rather than thrown.
        /// </summary>
        public StartTransactionResp(byte[] msg)
        {
            DeSerialize(eSerializationVersion.v1, msg);
        }


        protected override int DeSerialize(eSerializationVersion version, byte[] msg)
        {
            // A header that parses must be followed by at least one body byte. Otherwise this
            // returns -1.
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
            // The header comes first and the XML body second.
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
        /// Wraps the invoice in a &lt;data&gt; root. On error it logs and returns null.
        /// </summary>
        protected byte[] DataToXml()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(string.Format("<{0}></{1}>", "data", "data"));

                /* <data>
                 *   <invoice>
                 * </data>
                 * */

                XmlNode node = doc.CreateElement("invoice");
                node.InnerText = _invoice;
                doc.DocumentElement.AppendChild(node);

                return Encoding.UTF8.GetBytes(doc.OuterXml);
            }
            catch (Exception exc)
            {
                Console.WriteLine("### " + exc.Message);
                return null;
            }
        }

        /// <summary>
        /// Reads the invoice back. It returns false only when an exception is thrown and logged.
        /// </summary>
        protected bool XmlToData(byte[] raw, int index, int count)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                string xmlStr = Encoding.UTF8.GetString(raw, index, count);
                doc.LoadXml(xmlStr);

                // The absolute path requires the root element to be named data.
                _invoice = Util.GetXmlNodeData(doc, "/data/invoice");

                return true;
            }
            catch (Exception exc)
            {
                Console.WriteLine("### " + exc.Message);
            }
            return false;
        }

        #endregion


        #region Public properties

        public string Invoice
        {
            get { return _invoice; }
        }

        #endregion


        #region Public methods

        public override string ToString()
        {
            return string.Format("StartTransactionResp:{0};invoice={1}", base.ToString(), Invoice);
        }
        #endregion
    }
}

/*
 * Asks a host for its system information and carries no data of its own. Its XML body is always
 * the empty <data></data> element. Serialize still appends that body after the NetMessage header.
 * DeSerialize requires it to be present, and XmlToData only checks that it parses.
 */
using System;
using System.Text;
using System.Xml;

using FenviVo.Generic;
using FenviVo.Common;

namespace FenviVo.Net
{
    /// <summary>
    /// Class used for sending a host monitor information request.
    /// </summary>
    public class SystemInfoReq : NetMessage
    {
        #region Construction

        /// <summary>
        /// There are no fields to set, so only the ID and originator type reach the base.
        /// </summary>
        public SystemInfoReq(eOriginatorType originatorType) : base(NetMessage.ID_SYSTEM_INFO_REQ, originatorType)
        {
        }

        public SystemInfoReq(byte[] msg)
        {
            // Parses as format v1. _isValid records whether the empty body was well-formed XML.
            DeSerialize(eSerializationVersion.v1, msg);
        }


        protected override int DeSerialize(eSerializationVersion version, byte[] msg)
        {
            int offset = base.DeSerialize(version, msg);
            // A message that carries only the header fails this check and returns -1. The empty
            // body is what keeps a valid request above zero body bytes.
            if (offset > 0 && msg.Length - offset > 0)
            {
                _isValid = XmlToData(msg, offset, msg.Length - offset);
                return offset;
            }
            return -1;
        }

        public override byte[] Serialize(eSerializationVersion version)
        {
            byte[] baseArray = base.Serialize(version);
            byte[] dataArray = DataToXml();

            byte[] result = new byte[baseArray.Length + dataArray.Length];
            int pos = 0;
            Util.CopyArray(baseArray, 0, result, pos, baseArray.Length);
            pos += baseArray.Length;
            Util.CopyArray(dataArray, 0, result, pos, dataArray.Length);
            pos += dataArray.Length;

            return result;
        }

        #endregion


        #region Private methods

        protected byte[] DataToXml()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // Loading the root with a separate end tag gives the text <data></data>, which is
                // 13 UTF-8 bytes.
                doc.LoadXml(string.Format("<{0}></{1}>", "data", "data"));

                /* <data>
                 * </data>
                 * */

                return Encoding.UTF8.GetBytes(doc.OuterXml);
            }
            catch (Exception exc)
            {
                Console.WriteLine("### " + exc.Message);
                return null;
            }
        }

        /// <summary>
        /// Parses the body only to confirm it is well-formed. No element is read, and the method
        /// returns false if LoadXml throws.
        /// </summary>
        protected bool XmlToData(byte[] raw, int index, int count)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                string xmlStr = Encoding.UTF8.GetString(raw, index, count);
                doc.LoadXml(xmlStr);

                return true;
            }
            catch (Exception exc)
            {
                Console.WriteLine("### " + exc.Message);
            }
            return false;
        }

        #endregion


        #region Public methods

        public override string ToString()
        {
            return string.Format("SystemInfoReq:{0}", base.ToString());
        }
        #endregion
    }
}

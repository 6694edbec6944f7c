/*
 * Carries a host's system information back to the requester, wrapped in a <data> element.
 * Serialize puts the NetMessage header first and appends XML that SystemInfo writes itself. On
 * receipt, DeSerialize strips the header, and XmlToData builds a new SystemInfo from the markup
 * inside <data>. XmlToData returns null on failure, and DeSerialize turns that into _isValid.
 */
using System;
using System.Text;
using System.Xml;

using FenviVo.Generic;
using FenviVo.Common;

namespace FenviVo.Net
{
    /// <summary>
    /// Class used for sending a host monitor information response.
    /// </summary>
    public class SystemInfoResp : NetMessage
    {
        #region Private members
        /// <summary>
        /// Null only after a receive whose body fails to parse. The sending constructor always sets
        /// it.
        /// </summary>
        private SystemInfo _info = null;
        #endregion


        #region Construction

        public SystemInfoResp(eOriginatorType originatorType, SystemInfo info) : 
            base(NetMessage.ID_SYSTEM_INFO_RESP, originatorType)
        {
            // A null argument is replaced by a default SystemInfo, so DataToXml always has an
            // object to call ToXmlNode on.
            _info = (null == info) ? new SystemInfo() : info;
        }

        public SystemInfoResp(byte[] msg)
        {
            // Parses as format v1. Use _isValid or a null Info to detect a bad message.
            DeSerialize(eSerializationVersion.v1, msg);
        }


        protected override int DeSerialize(eSerializationVersion version, byte[] msg)
        {
            int offset = base.DeSerialize(version, msg);
            if (offset > 0 && msg.Length - offset > 0)
            {
                // _info is overwritten even on failure, so a bad body leaves Info null and
                // _isValid false.
                _info = XmlToData(msg, offset, msg.Length - offset);
                _isValid = (null != _info);
                return offset;
            }
            return -1;
        }

        public override byte[] Serialize(eSerializationVersion version)
        {
            // The header comes first and the XML body follows.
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


        #region Public properties

        public SystemInfo Info
        {
            get { return _info; }
        }

        #endregion


        #region Public methods
        public override string ToString()
        {
            return string.Format("SystemInfoResp:{0},user={1}", base.ToString(), Info);
        }
        #endregion


        #region Private methods

        private byte[] DataToXml()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(string.Format("<{0}></{1}>", "data", "data"));

                // SystemInfo adds its own elements under the <data> root.
                _info.ToXmlNode(doc, doc.DocumentElement);

                return Encoding.UTF8.GetBytes(doc.OuterXml);
            }
            catch (Exception exc)
            {
                Console.WriteLine("### " + exc.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns null when the XML does not parse. Only the inner XML of the root element is
        /// passed to SystemInfo, so the &lt;data&gt; wrapper is stripped.
        /// </summary>
        public SystemInfo XmlToData(byte[] raw, int index, int count)
        {
            // Stays null if any step below throws, which is the failure signal DeSerialize checks.
            SystemInfo info = null;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                string xmlStr = Encoding.UTF8.GetString(raw, index, count);
                doc.LoadXml(xmlStr);

                // The SystemInfo constructor runs inside the try, so an exception it throws also
                // leaves info null.
                info = new SystemInfo(doc.DocumentElement.InnerXml);
            }
            catch (Exception exc)
            {
                Console.WriteLine("### " + exc.Message);
            }
            return info;
        }

        #endregion
    }
}

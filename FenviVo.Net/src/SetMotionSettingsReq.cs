/*
 * Carries a request to change the motion detection settings of one named grabber, together with
 * the originator's IP endpoint. Serialize appends a UTF-8 XML body from DataToXml after the
 * NetMessage header. On receipt, the byte-array constructor runs DeSerialize, which strips the
 * header and hands the body to XmlToData. The MotionSettings object writes its own XML element
 * when sending and is rebuilt from that element's markup when receiving.
 */
using System;
using System.Text;
using System.Net;
using System.Xml;

using FenviVo.Generic;
using FenviVo.Common;

namespace FenviVo.Net
{
    /// <summary>
    /// Class used for sending a grabber motion detection settings request.
    /// </summary>
    public class SetMotionSettingsReq : NetMessage
    {
        #region Private members
        /// <summary>
        /// Must be set before Serialize, because DataToXml reads its Address and Port.
        /// </summary>
        private IPEndPoint _originatorIP = null;
        private string _grabber = "";
        /// <summary>
        /// Starts as a default instance. The constructor or a successful XmlToData replaces it.
        /// </summary>
        private MotionSettings _settings = new MotionSettings();
        #endregion


        #region Construction

        /// <summary>
        /// Stores the arguments as given. The base receives the motion-settings request ID.
        /// </summary>
        public SetMotionSettingsReq(eOriginatorType originatorType, IPEndPoint originatorIP, string grabber, MotionSettings settings) : 
            base(NetMessage.ID_SET_MOTION_SETTINGS_REQ, originatorType)
        {
            _originatorIP = originatorIP;
            _grabber = grabber;
            _settings = settings;
        }

        /// <summary>
        /// Parses as format v1. Failure is reported through _isValid rather than an exception.
        /// </summary>
        public SetMotionSettingsReq(byte[] msg)
        {
            DeSerialize(eSerializationVersion.v1, msg);
        }


        protected override int DeSerialize(eSerializationVersion version, byte[] msg)
        {
            // Same header-then-body check as in SetGrabberParamReq: the body must be at least one
            // byte long. On success this returns the body start offset, and on failure it returns
            // -1.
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
            // The header bytes come first, followed directly by the XML bytes. No length field
            // separates them, so the body runs to the end of the array.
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

        /// <summary>
        /// Writes ip/addr, ip/port and grab under a &lt;data&gt; root, then lets the settings
        /// object add its own element. On error it logs and returns null.
        /// </summary>
        protected byte[] DataToXml()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(string.Format("<{0}></{1}>", "data", "data"));

                /* <data>
                 *   <ip>
                 *      <addr>
                 *      <port>
                 *   <grab>
                 *   <motion_settings>
                 *      ...
                 *   </motion_settings>
                 * */

                XmlNode ipNode = doc.CreateElement("ip");
                doc.DocumentElement.AppendChild(ipNode);

                XmlNode node = doc.CreateElement("addr");
                node.InnerText = _originatorIP.Address.ToString();
                ipNode.AppendChild(node);

                node = doc.CreateElement("port");
                node.InnerText = _originatorIP.Port.ToString();
                ipNode.AppendChild(node);

                node = doc.CreateElement("grab");
                node.InnerText = _grabber;
                doc.DocumentElement.AppendChild(node);

                // MotionSettings appends its own child under <data>. XmlToData later looks for it
                // by the name motion_settings.
                _settings.ToXmlNode(doc, doc.DocumentElement);

                return Encoding.UTF8.GetBytes(doc.OuterXml);
            }
            catch (Exception exc)
            {
                Console.WriteLine("### " + exc.Message);
                return null;
            }
        }

        protected bool XmlToData(byte[] raw, int index, int count)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                string xmlStr = Encoding.UTF8.GetString(raw, index, count);
                doc.LoadXml(xmlStr);
                // FirstChild is the <data> root, because DataToXml writes no XML declaration.
                XmlNode root = doc.FirstChild;

                // A malformed address or port throws, and the catch turns that into a false
                // return.
                _originatorIP = new IPEndPoint(IPAddress.Parse(Util.GetXmlNodeData(root, "ip/addr")),
                    int.Parse(Util.GetXmlNodeData(root, "ip/port")));
                _grabber = Util.GetXmlNodeData(root, "grab");
                // The full outer markup of the motion_settings element, including its own tags, is
                // handed to the MotionSettings constructor to rebuild the settings.
                _settings = new MotionSettings(Util.GetXmlNode(root, "motion_settings").OuterXml);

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

        public IPEndPoint OriginatorIP
        {
            get { return _originatorIP; }
        }

        public string Grabber
        {
            get { return _grabber; }
        }

        public MotionSettings Settings
        {
            get { return _settings; }
        }

        #endregion


        #region Public methods

        public override string ToString()
        {
            return string.Format("SetMotionSettingsReq: {0}; originator_ip: {1}; grabber: {2}; settings: {3}",
                base.ToString(), OriginatorIP, Grabber, Settings);
        }
        
        #endregion
    }
}

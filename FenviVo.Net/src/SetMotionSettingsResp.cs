/*
 * Carries the reply to a motion-settings change: the grabber name, the motion settings and an
 * error text. An empty error text means success. Serialize puts the NetMessage header first and a
 * UTF-8 XML body from DataToXml after it. On receipt, DeSerialize strips the header and XmlToData
 * refills the three fields. Successful and Error let the caller check the outcome.
 */
using System;
using System.Text;
using System.Xml;

using FenviVo.Generic;
using FenviVo.Common;

namespace FenviVo.Net
{
    /// <summary>
    /// Class used for sending a grabber motion detection settings response.
    /// </summary>
    public class SetMotionSettingsResp : NetMessage
    {
        #region Private members
        private string _grabber = "";
        private MotionSettings _settings = new MotionSettings();
        /// <summary>
        /// The empty string stands for success; the Successful property tests exactly this length.
        /// </summary>
        private string _error = "";
        #endregion


        #region Construction

        /// <summary>
        /// Leaves _error empty, so a reply built with this constructor reports Successful as true.
        /// </summary>
        public SetMotionSettingsResp(eOriginatorType originatorType, string grabber, MotionSettings settings) : 
            base(NetMessage.ID_SET_MOTION_SETTINGS_RESP, originatorType)
        {
            _grabber = grabber;
            _settings = settings;
        }

        /// <summary>
        /// Passing any non-empty error text makes Successful false on both ends after a round trip.
        /// </summary>
        public SetMotionSettingsResp(eOriginatorType originatorType, string grabber, MotionSettings settings, string error) : 
            base(NetMessage.ID_SET_MOTION_SETTINGS_RESP, originatorType)
        {
            _grabber = grabber;
            _settings = settings;
            _error = error;
        }

        public SetMotionSettingsResp(byte[] msg)
        {
            // Parses as format v1. Check validity through _isValid, since this constructor does
            // not throw on bad input.
            DeSerialize(eSerializationVersion.v1, msg);
        }


        protected override int DeSerialize(eSerializationVersion version, byte[] msg)
        {
            // Requires a header that parses and at least one body byte after it. On success it
            // returns where the body starts; otherwise it returns -1.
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
            // The header comes first and the XML body second, matching the order DeSerialize reads
            // them.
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
        /// Lays out grab, then the settings element, then error under a &lt;data&gt; root. On
        /// failure it logs and returns null.
        /// </summary>
        protected byte[] DataToXml()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(string.Format("<{0}></{1}>", "data", "data"));

                /* <data>
                 *   <grab>
                 *   <motion_settings>
                 *      ...
                 *   </motion_settings>
                 *   <error>
                 * </data>
                 * */

                XmlNode node = doc.CreateElement("grab");
                node.InnerText = _grabber;
                doc.DocumentElement.AppendChild(node);

                // The settings object writes its own element. XmlToData later finds it by the name
                // motion_settings.
                _settings.ToXmlNode(doc, doc.DocumentElement);

                // The error element is written even when the text is empty, so the receiving side
                // always finds it.
                node = doc.CreateElement("error");
                node.InnerText = _error;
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
        /// Rebuilds the grabber name, the settings and the error from the body. It returns false
        /// after logging if any step throws.
        /// </summary>
        protected bool XmlToData(byte[] raw, int index, int count)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                string xmlStr = Encoding.UTF8.GetString(raw, index, count);
                doc.LoadXml(xmlStr);
                XmlNode root = doc.FirstChild;

                _grabber = Util.GetXmlNodeData(root, "grab");
                // Takes the whole motion_settings element's markup, tags included, and gives it to
                // the MotionSettings constructor.
                _settings = new MotionSettings(Util.GetXmlNode(root, "motion_settings").OuterXml);
                _error = Util.GetXmlNodeData(root, "error");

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

        public string Grabber
        {
            get { return _grabber; }
        }

        public MotionSettings Settings
        {
            get { return _settings; }
        }

        public string Error
        {
            get { return _error; }
        }

        public bool Successful
        {
            // Only an empty error string counts as success. For example, "" yields true, and any
            // text of one character or more yields false.
            get { return 0 == _error.Length; }
        }

        #endregion


        #region Public methods

        public override string ToString()
        {
            return string.Format("SetMotionSettingsResp: {0}; grabber: {1}; settings: {2}; error: {3}",
                base.ToString(), Grabber, Settings, Error);
        }

        #endregion
    }
}

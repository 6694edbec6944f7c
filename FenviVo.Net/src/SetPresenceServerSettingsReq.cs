/*
 * Carries a request to replace the presence server's settings, along with a restart flag. Unlike
 * the other messages here, the body's root element is presence_server rather than data. Serialize
 * puts the NetMessage header first and the UTF-8 XML from DataToXml after it. DeSerialize lets the
 * base read the header, then XmlToData reads the restart flag and asks PresenceServerSettings to
 * load itself from the same XML.
 */
using System;
using System.Text;
using System.Xml;

using FenviVo.Generic;
using FenviVo.Common;

namespace FenviVo.Net
{
    /// <summary>
    /// Class used for sending a presence server settings change request.
    /// </summary>
    public class SetPresenceServerSettingsReq : NetMessage
    {
        #region Private members
        /// <summary>
        /// Null until the constructor or XmlToData sets it. DataToXml calls ToXmlNode on it.
        /// </summary>
        private PresenceServerSettings _settings = null;
        private bool _restart = false;
        #endregion


        #region Construction

        public SetPresenceServerSettingsReq(eOriginatorType originatorType, PresenceServerSettings settings, 
            bool restart) : base(NetMessage.ID_SET_PRESENCE_SERVER_SETTINGS_REQ, originatorType)
        {
            _settings = settings;
            _restart = restart;
        }

        /// <summary>
        /// Parses as format v1. The outcome is recorded in _isValid.
        /// </summary>
        public SetPresenceServerSettingsReq(byte[] msg)
        {
            DeSerialize(eSerializationVersion.v1, msg);
        }


        protected override int DeSerialize(eSerializationVersion version, byte[] msg)
        {
            // Requires a header that parses and a non-empty body. It returns the body start
            // offset, or -1.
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
            // The header is written first and the XML follows directly, running to the end of the
            // array.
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

        public PresenceServerSettings Settings
        {
            get { return _settings; }
        }

        public bool Restart
        {
            get { return _restart; }
        }

        #endregion


        #region Public methods
        public override string ToString()
        {
            // The restart flag is not part of this text.
            return string.Format("SetPresenceServerSettingsReq:{0},settings={1}", base.ToString(), _settings);
        }
        #endregion


        #region Private methods

        private byte[] DataToXml()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // The root is named presence_server, so a receiver expecting a <data> root would
                // not find these elements.
                doc.LoadXml(string.Format("<{0}></{1}>", "presence_server", "presence_server"));

                /* <presence_server>
                 *   <restart>
                 *   <presence_server_settings>
                 *      ...
                 *   </presence_server_settings>
                 * </presence_server>
                 * */

                XmlNode node = doc.CreateElement("restart");
                node.InnerText = _restart.ToString();
                doc.DocumentElement.AppendChild(node);

                // The settings element goes after restart, as a second child of the root.
                _settings.ToXmlNode(doc, doc.DocumentElement);

                return Encoding.UTF8.GetBytes(doc.OuterXml);
            }
            catch (Exception exc)
            {
                Console.WriteLine("### " + exc.Message);
                return null;
            }
        }

        /// <summary>
        /// Reads the restart flag, then loads the settings. It returns true only when LoadFromXml
        /// reports success, and false otherwise or after a logged exception.
        /// </summary>
        private bool XmlToData(byte[] raw, int index, int count)
        {
            try
            {
                string xmlStr = Encoding.UTF8.GetString(raw, index, count);
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(xmlStr);

                // The restart path is relative to the root element. A missing element yields
                // false.
                _restart = Util.GetXmlNodeData(doc.DocumentElement, "restart", false);
                // An empty settings object is created first and then filled by LoadFromXml. If
                // loading fails, this empty instance stays in _settings.
                _settings = new PresenceServerSettings("");
                // doc.InnerXml is the whole document's markup, including the presence_server root,
                // so LoadFromXml receives all of it.
                if (_settings.LoadFromXml(doc.InnerXml))
                    return true;
            }
            catch (Exception exc)
            {
                Console.WriteLine("### " + exc.Message);
            }
            return false;
        }

        #endregion
    }
}

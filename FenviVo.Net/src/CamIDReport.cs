/*
 * Reports a camera's identity as a GUID, owner, alias and numeric system id. These travel as a
 * UTF-8 XML body after the base header. Serialize writes the header and then DataToXml's output.
 * The byte[] constructor runs DeSerialize, which reads the header through the base class and then
 * parses the rest with XmlToData. Only a false result from XmlToData marks the message invalid,
 * for example when the XML does not load or the guid text does not parse.
 */
using System;
using System.Xml;
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
    /// <summary>
    /// Summary description for CamIDReport.
    /// </summary>
    public partial class CamIDReport : NetMessage
    {
        #region Member Variables
        private Guid _guid = Guid.Empty;
        private string _owner = "";
        private string _alias = "";
        /// <summary>
        /// Written to the id element and read back with a fallback of 0.
        /// </summary>
        private int _sysID = 0;
        #endregion

        #region Constructors
        public CamIDReport(eOriginatorType originatorType, Guid guid, string owner, string alias, int id)
            : base(NetMessage.ID_CAM_ID_REPORT, originatorType)
        {
            _guid = guid;
            _owner = owner;
            _alias = alias;
            _sysID = id;
        }

        public CamIDReport(byte[] msg)
        {
            // Parsing calls XmlToData, the mirror of DataToXml.
            DeSerialize(eSerializationVersion.v1, msg);
        }
        #endregion
        #region Protected Methods

        /// <summary>
        /// Returns the position after the header, not after the body, when the header parses and a
        /// body follows. Otherwise it returns -1.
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

            // The payload has no length prefix for the XML, so the body always runs to the end of
            // the array.
            payload = new byte[header.Length + data.Length];
            Util.CopyArray(header, 0, payload, pos, header.Length);
            pos += header.Length;

            Util.CopyArray(data, 0, payload, pos, data.Length);
            pos += data.Length;

            return payload;
        }
        
        /// <summary>
        /// Builds a data element with guid, owner, alias and id children. Setting InnerText escapes
        /// markup characters, so an alias of A&amp;B is stored as A&amp;amp;B and reads back as
        /// A&amp;B.
        /// </summary>
        protected byte[] DataToXml()
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();

                xmlDoc.LoadXml("<data></data>");

                XmlNode node = xmlDoc.CreateElement("guid");
                // The GUID is written in its standard hyphenated form, upper-cased, which the Guid
                // constructor in XmlToData accepts.
                node.InnerText = _guid.ToString().ToUpper();
                xmlDoc.DocumentElement.AppendChild(node);

                node = xmlDoc.CreateElement("owner");
                node.InnerText = _owner;
                xmlDoc.DocumentElement.AppendChild(node);

                node = xmlDoc.CreateElement("alias");
                node.InnerText = _alias;
                xmlDoc.DocumentElement.AppendChild(node);

                node = xmlDoc.CreateElement("id");
                node.InnerText = _sysID.ToString();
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
        /// Fills every field from the XML and returns true. Any exception is logged to the console
        /// and turns into false, and fields set before the failing step keep their new values.
        /// </summary>
        protected bool XmlToData(byte[] raw, int index, int count)
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, no external DTDs or entities are fetched while loading the
                // received text.
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(System.Text.Encoding.UTF8.GetString(raw, index, count));

                // A missing or malformed guid makes new Guid throw, and the message is invalid.
                _guid = new Guid(Util.GetXmlNodeData(xmlDoc.DocumentElement, "guid"));
                _owner = Util.GetXmlNodeData(xmlDoc.DocumentElement, "owner");
                _alias = Util.GetXmlNodeData(xmlDoc.DocumentElement, "alias");
                // Unlike the other fields, id is read with a fallback value of 0 passed in.
                _sysID = Util.GetXmlNodeData(xmlDoc.DocumentElement, "id", 0);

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

        public string Owner
        {
            get { return _owner; }
        }

        public Guid Guid
        {
            get { return _guid; }
        }


        public string Alias
        {
            get { return _alias; }
        }


        public int SysID
        {
            get { return _sysID; }
        }


        /// <summary>
        /// The GUID is printed upper-cased, matching the form sent in the XML.
        /// </summary>
        public override string ToString()
        {
            return "CamIDReport: " + base.ToString() + "; owner: " + _owner + ", guid: " + _guid.ToString().ToUpper() + ", alias: " + _alias + ", id: " + _sysID + "}";
        }
        #endregion
    }
}

/*
 * Carries a request to change one grabber's settings: the originator's IP endpoint, the grabber
 * name, the capture, public and audio flags, and a grabber mode. To send, build it with the field
 * constructor and call Serialize, which puts the NetMessage header first and a UTF-8 XML body from
 * DataToXml after it. To receive, pass the raw bytes to the byte-array constructor. DeSerialize
 * lets the base class consume the header and then gives the remaining bytes to XmlToData, which
 * refills every field and sets _isValid. The read-only properties expose the fields in both
 * directions.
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
    /// Class used for sending a grabber param change request.
    /// </summary>
    public class SetGrabberParamReq : NetMessage
    {
        #region Private members
        /// <summary>
        /// DataToXml dereferences this endpoint. If it is null when Serialize runs, DataToXml logs
        /// the exception and returns null.
        /// </summary>
        private IPEndPoint _originatorIP = null;
        private string _grabber = "";
        private bool _capture = false;
        private bool _public = false;
        private bool _audio = false;
        /// <summary>
        /// Also the fallback XmlToData uses when an incoming body has no grab_mode element.
        /// </summary>
        private eGrabberMode _grabberMode = eGrabberMode.web;
        #endregion


        #region Construction

        /// <summary>
        /// The base receives this message type's ID, which is how the receiving side tells it
        /// apart. The publik argument becomes the public flag.
        /// </summary>
        public SetGrabberParamReq(eOriginatorType originatorType, IPEndPoint originatorIP, string grabber, 
            bool capture, bool publik, bool audio, eGrabberMode grabberMode) : base(NetMessage.ID_SET_GRABBER_PARAM_REQ, originatorType)
        {
            _originatorIP = originatorIP;
            _grabber = grabber;
            _grabberMode = grabberMode;
            _capture = capture;
            _public = publik;
            _audio = audio;
        }

        /// <summary>
        /// Always parses with format v1. A bad message does not throw here; the outcome is recorded
        /// in _isValid.
        /// </summary>
        public SetGrabberParamReq(byte[] msg)
        {
            DeSerialize(eSerializationVersion.v1, msg);
        }


        protected override int DeSerialize(eSerializationVersion version, byte[] msg)
        {
            // The base returns the offset where the body starts. A positive offset and at least
            // one byte after it are both required. For example, a 20-byte message whose header
            // ends at offset 12 passes bytes 12 to 19, which is 8 bytes, to XmlToData.
            int offset = base.DeSerialize(version, msg);
            if (offset > 0 && msg.Length - offset > 0)
            {
                _isValid = XmlToData(msg, offset, msg.Length - offset);
                // Returns the offset where the body starts, not where it ends, and the parse
                // outcome only goes to _isValid.
                return offset;
            }
            // A header that fails or has no body returns -1 without touching _isValid here.
            return -1;
        }

        public override byte[] Serialize(eSerializationVersion version)
        {
            // The header is written first and the XML second, which is the layout DeSerialize
            // expects when it reads the header before the body.
            byte[] baseArray = base.Serialize(version);
            byte[] dataArray = DataToXml();

            // For example, a 12-byte header and a 150-byte body give a 162-byte buffer.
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
        /// Builds the body as a &lt;data&gt; element holding the nested ip element and five flat
        /// elements. Any exception is logged and the method returns null.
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
                 *   <capture>
                 *   <public>
                 *   <audio_on>
                 *   <grab_mode>
                 * </data>
                 * */

                XmlNode ipNode = doc.CreateElement("ip");
                doc.DocumentElement.AppendChild(ipNode);

                XmlNode node = doc.CreateElement("addr");
                // The address goes out in its text form, which XmlToData turns back with
                // IPAddress.Parse.
                node.InnerText = _originatorIP.Address.ToString();
                ipNode.AppendChild(node);

                node = doc.CreateElement("port");
                node.InnerText = _originatorIP.Port.ToString();
                ipNode.AppendChild(node);

                node = doc.CreateElement("grab");
                node.InnerText = _grabber;
                doc.DocumentElement.AppendChild(node);

                node = doc.CreateElement("capture");
                // bool.ToString writes "True" or "False".
                node.InnerText = _capture.ToString();
                doc.DocumentElement.AppendChild(node);

                node = doc.CreateElement("public");
                node.InnerText = _public.ToString();
                doc.DocumentElement.AppendChild(node);

                node = doc.CreateElement("audio_on");
                node.InnerText = _audio.ToString();
                doc.DocumentElement.AppendChild(node);

                node = doc.CreateElement("grab_mode");
                // The mode is written as its numeric byte value rather than its name, and
                // XmlToData casts that byte back to the enum.
                node.InnerText = ((byte)_grabberMode).ToString();
                doc.DocumentElement.AppendChild(node);

                // OuterXml includes the <data> tags themselves, so the receiver gets a complete
                // document.
                return Encoding.UTF8.GetBytes(doc.OuterXml);
            }
            catch (Exception exc)
            {
                Console.WriteLine("### " + exc.Message);
                return null;
            }
        }

        /// <summary>
        /// Fills the fields from the XML body in raw[index..index+count). It returns true once
        /// every field is read, and false after logging any exception.
        /// </summary>
        protected bool XmlToData(byte[] raw, int index, int count)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, LoadXml does not fetch external DTDs or entities named in the
                // incoming text.
                doc.XmlResolver = null;
                string xmlStr = Encoding.UTF8.GetString(raw, index, count);
                doc.LoadXml(xmlStr);
                // The body DataToXml writes has no XML declaration, so the document's first child
                // is the <data> element, and all paths below are relative to it.
                XmlNode root = doc.FirstChild;

                // IPAddress.Parse and int.Parse throw on malformed text. The catch then returns
                // false before any other field is read.
                _originatorIP = new IPEndPoint(IPAddress.Parse(Util.GetXmlNodeData(root, "ip/addr")),
                    int.Parse(Util.GetXmlNodeData(root, "ip/port")));
                _grabber = Util.GetXmlNodeData(root, "grab");
                // Missing flags fall back to false and a missing mode to web, so older
                // bodies still parse.
                _capture = Util.GetXmlNodeData(root, "capture", false);
                _public = Util.GetXmlNodeData(root, "public", false);
                _audio = Util.GetXmlNodeData(root, "audio_on", false);
                _grabberMode = (eGrabberMode)Util.GetXmlNodeData(root, "grab_mode", (byte)eGrabberMode.web);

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

        public bool Capture
        {
            get { return _capture; }
        }

        public bool Public
        {
            get { return _public; }
        }

        public bool AudioOn
        {
            get { return _audio; }
        }

        public eGrabberMode GrabberMode
        {
            get { return _grabberMode; }
        }

        #endregion


        #region Public methods

        /// <summary>
        /// The grabber name does not appear in this text.
        /// </summary>
        public override string ToString()
        {
            return string.Format("SetGrabberParamReq: {0}; originator_ip={1}; capture={2}; public: {3}; grab_mode: {4}; audio: {5}",
                base.ToString(), OriginatorIP, Capture, Public, GrabberMode, AudioOn);
        }
        #endregion
    }
}

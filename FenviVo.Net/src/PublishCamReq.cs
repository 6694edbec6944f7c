/*
 * Asks for a grabber to be published or unpublished for a user, carrying the originator's IP
 * endpoint. The message is the base header followed by UTF-8 XML of the form data/ip/addr,
 * data/ip/port, data/grab, data/user and data/public. Serialize appends the output of DataToXml to
 * the header. The byte-array constructor runs DeSerialize, which hands the body to XmlToData, and
 * its true or false result becomes _isValid.
 */
using System;
using System.Net;
using System.Xml;
using System.Text;
using FenviVo.Generic;
using FenviVo.Common;

namespace FenviVo.Net
{
	public class PublishCamReq : NetMessage
	{
		/// <summary>
		/// Must be non-null before serializing, because DataToXml reads its Address and Port.
		/// </summary>
		private IPEndPoint _originatorIP = null;
		private string _grabber = "";
		private string _user = "";
		/// <summary>
		/// Written as "True" or "False" by bool.ToString.
		/// </summary>
		private bool _public = false;

		public PublishCamReq ( eOriginatorType originatorType,
							   IPEndPoint originatorIP,
							   string grabber, string user,
							   bool publik )
			: base ( NetMessage.ID_PUBLISH_CAM_REQ, originatorType )
		{
			_originatorIP = originatorIP;
			_grabber = grabber;
			_user = user;
			_public = publik;
		}

		/// <summary>
		/// Deserializes this object
		/// </summary>
		public PublishCamReq(byte[] msg)
		{
			DeSerialize(eSerializationVersion.v1, msg);
		}

		/// <summary>
		/// This function overrides base class functionality
		/// <para/>
		/// Performs the deserialization of this object out of an array of bytes
		/// <param name="version"></param>
		/// <param name="msg"></param>
		/// <returns></returns>
		protected override int DeSerialize(eSerializationVersion version, byte[] msg)
		{
			// A result of zero or less means the base header couldn't be read.
			int index = base.DeSerialize(version, msg);

			// A header with no body bytes after it returns -1 without calling XmlToData.
			if (index > 0 && msg.Length - index > 0)
			{
				// The index is returned even when the XML fails to parse; only _isValid reports
				// that failure.
				_isValid = XmlToData(msg, index, msg.Length - index);
				return index;
			}
			return -1;
		}

		/// <summary>
		/// Serializes this object
		/// </summary>
		public override byte[] Serialize(eSerializationVersion version)
		{
			byte[] baseArray = base.Serialize(version);
			byte[] dataArray = this.DataToXml();

			// The total length is header plus XML, e.g. 20 + 120 gives 140 bytes, with the XML at
			// offset 20.
			byte[] resp = new byte[baseArray.Length + dataArray.Length];
			int index = 0;

			Util.CopyArray(baseArray, 0, resp, index, baseArray.Length);
			index += baseArray.Length;

			Util.CopyArray(dataArray, 0, resp, index, dataArray.Length);
			index += dataArray.Length;

			return resp;
		}

		/// <summary>
		/// Convert object to XML format.
		/// </summary>
		/// <returns></returns>
		protected byte[] DataToXml()
		{
			try
			{
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.LoadXml(string.Format("<{0}></{1}>", "data", "data"));

				// Address and port are grouped under one ip element so the reader can find them
				// with the paths ip/addr and ip/port.
				XmlNode ipNode = xmlDoc.CreateElement("ip");
				xmlDoc.DocumentElement.AppendChild(ipNode);

				XmlNode node = xmlDoc.CreateElement("addr");
				node.InnerText = _originatorIP.Address.ToString();
				ipNode.AppendChild(node);
				node = xmlDoc.CreateElement("port");
				node.InnerText = _originatorIP.Port.ToString();
				ipNode.AppendChild(node);

				node = xmlDoc.CreateElement("grab");
				node.InnerText = _grabber;
				xmlDoc.DocumentElement.AppendChild(node);
				node = xmlDoc.CreateElement("user");
				node.InnerText = _user;
				xmlDoc.DocumentElement.AppendChild(node);
				node = xmlDoc.CreateElement("public");
				node.InnerText = _public.ToString();
				xmlDoc.DocumentElement.AppendChild(node);

				return Encoding.UTF8.GetBytes(xmlDoc.OuterXml);
			}
			catch (Exception se)
			{
				// A null _originatorIP or any other failure while building the XML ends here, and
				// the method returns null.
				System.Console.WriteLine("### " + se.Message);
				return null;
			}
		}

		/// <summary>
		/// Convert XML data to internal data member
		/// <param name="raw"></param>
		/// <param name="index"></param>
		/// <param name="count"></param>
		/// <returns></returns>
		protected bool XmlToData(byte[] raw, int index, int count)
		{
			try
			{
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.XmlResolver = null;
				string str = Encoding.UTF8.GetString(raw, index, count);
				xmlDoc.LoadXml(str);

				// The root is taken as the document's first child, which is the data element in
				// the output of DataToXml.
				XmlNode rootNode = xmlDoc.FirstChild;

				// IPAddress.Parse and int.Parse throw on malformed text, e.g. a port of "abc",
				// which sends control to the catch block and returns false.
				_originatorIP = new IPEndPoint(IPAddress.Parse(Util.GetXmlNodeData(rootNode, "ip/addr")),
												int.Parse(Util.GetXmlNodeData(rootNode, "ip/port")));

				_grabber = Util.GetXmlNodeData(rootNode, "grab");
				_user = Util.GetXmlNodeData(rootNode, "user");
				// false is passed as the default for the public flag.
				_public = Util.GetXmlNodeData(rootNode, "public", false);

				return true;
			}
			catch (Exception se)
			{
				System.Console.WriteLine("### " + se.Message);
			}
			return false;
		}

		/// <summary>
		/// Accessor
		/// </summary>
		public IPEndPoint OriginatorIP
		{
			get { return _originatorIP; }
		}
		/// <summary>
		/// Accessor
		/// </summary>
		public string Grabber
		{
			get { return _grabber; }
		}
		/// <summary>
		/// Accessor
		/// </summary>
		public string User
		{
			get { return _user; }
		}
		/// <summary>
		/// Accessor
		/// </summary>
		public bool Public
		{
			get { return _public; }
		}

		/// <summary>
		/// This function overrides base class functionality
		/// <para/>
		/// </summary>
		public override string ToString()
		{
			// The originator_ip field uses IPEndPoint formatting, which is the address followed by
			// a colon and the port.
			return String.Format(	"PublishCamReq: {0}; originator_ip={1}; cam: {2}; user: {3}; public: {4}",
									base.ToString(),
									_originatorIP,
									_grabber,
									_user,
									_public );
		}

	}
}

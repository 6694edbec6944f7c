using System;
using System.Xml;
using System.Text;
using FenviVo.Generic;
using FenviVo.Common;

namespace FenviVo.Net
{
	/// <summary>
	/// Reply to a publish request, echoing the grabber and its resulting public state.
	/// </summary>
	public class PublishCamResp : NetMessage
	{
		private string _grabber = "";
		private bool _public = false;

		/// <summary>
		/// Class Constructor
		/// </summary>
		public PublishCamResp(  eOriginatorType originatorType,
								string grabber,
								bool state  )
			: base(NetMessage.ID_PUBLISH_CAM_RESP, originatorType)
		{
			_grabber = grabber;
			_public = state;
		}

		/// <summary>
		/// Deserializes this object
		/// </summary>
		public PublishCamResp(byte[] msg)
		{
			// Unlike the other messages, the grabber has no accessor, so after deserializing it is
			// visible only through ToString.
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
			int index = base.DeSerialize(version, msg);

			if (index > 0 && msg.Length - index > 0)
			{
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

				XmlNode node = xmlDoc.CreateElement("grab");
				node.InnerText = _grabber;
				xmlDoc.DocumentElement.AppendChild(node);

				node = xmlDoc.CreateElement("public");
				node.InnerText = _public.ToString();
				xmlDoc.DocumentElement.AppendChild(node);

				return Encoding.UTF8.GetBytes(xmlDoc.OuterXml);
			}
			catch (Exception se)
			{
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

				// The root is looked up by name here, so a leading declaration does not shift it,
				// unlike the FirstChild lookup in other messages.
				XmlNode dataNode = Util.GetXmlNode(xmlDoc, "data");

				_grabber = Util.GetXmlNodeData(dataNode, "grab");
				// An absent public element yields false, so a missing value reads the same as not
				// public.
				_public = Util.GetXmlNodeData(dataNode, "public", false);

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
			return String.Format(	"PublishCamResp:{0};grabber={1};public={2}",
									base.ToString(),
									_grabber,
									_public );
		}
	}
}

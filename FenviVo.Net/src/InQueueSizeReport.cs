/*
 * Reports one integer size as a NetMessage whose payload, after the base header, is UTF-8 XML with
 * a data root holding a size child. Serialize joins the base header bytes and the bytes from
 * DataToXml. The byte[] constructor calls DeSerialize, which lets the base read the header and
 * passes the rest to XmlToData, whose success becomes _isValid.
 */
using System;
using System.Text;
using System.Xml;
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
	/// <summary>
	/// InQueueSizeReport class.
	/// </summary>
	public class InQueueSizeReport : NetMessage
	{
		private int _size;

		public InQueueSizeReport(eOriginatorType originatorType, int size)
			:base(ID_IN_QUEUE_SIZE_REPORT, originatorType)
		{
			_size = size;
		}

		public InQueueSizeReport(byte[] msg)
		{
			DeSerialize(eSerializationVersion.v1, msg);
		}

		protected override int DeSerialize(eSerializationVersion version, byte[] msg)
		{
			int index = base.DeSerialize(version, msg);

			// Any byte after the header counts as payload; an offset of zero or less, or nothing
			// after it, yields -1.
			if(index > 0 && msg.Length - index > 0)
			{
				_isValid = XmlToData(msg, index, msg.Length - index);
				return index;
			}
			else
			{
				return -1;
			}
		}

		public override byte[] Serialize(eSerializationVersion version)
		{
			byte[] netMsg = base.Serialize(version);
			byte[] xmlBytes = DataToXml();
			byte[] msg = new byte[netMsg.Length + xmlBytes.Length];
			int index = 0;

			Util.CopyArray(netMsg, 0, msg, index, netMsg.Length);
			index += netMsg.Length;

			Util.CopyArray(xmlBytes, 0, msg, index, xmlBytes.Length);
			index += xmlBytes.Length;

			return msg;
		}

		protected byte[] DataToXml()
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(string.Format("<{0}></{1}>", "data", "data"));

				XmlNode node = doc.CreateElement("size");
				// The integer is written as decimal text, e.g. 42 becomes the text 42 inside the
				// size element.
				node.InnerText = _size.ToString();
				doc.DocumentElement.AppendChild(node);

				return Encoding.UTF8.GetBytes(doc.OuterXml);
			}
			catch(Exception ex)
			{
				Console.WriteLine("### " + ex.Message);
				return null;
			}
		}

		protected bool XmlToData(byte[] raw, int index, int count)
		{
			try
			{
				// instance variables
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				string str = Encoding.UTF8.GetString(raw, index, count);

				// create document
				doc.LoadXml(str);
				// An exception from parsing or from this lookup is caught below and makes the
				// method return false with _size unchanged.
				_size = Util.GetXmlNodeData(doc.DocumentElement, "size", 0);
				return true;
			}
			catch(Exception ex)
			{
				Console.WriteLine("### " + ex.Message);
			}

			return false;
		}

		public int Size
		{
			get { return _size; }
		}

		public override string ToString()
		{
			return string.Format("InQueueSizeReport:{0};size={1}", base.ToString(), _size);
		}
	}
}

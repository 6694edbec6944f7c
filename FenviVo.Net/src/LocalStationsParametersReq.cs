/*
 * Requests the local station parameters with a NetMessage whose only body is an empty data root in
 * UTF-8 XML after the base header. Serialize appends that XML to the header bytes; the byte[]
 * constructor runs DeSerialize, which lets the base read the header and then sets _isValid from
 * whether the rest parses as XML.
 */
using System;
using System.Xml;
using System.Text;
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
	/// <summary>
	/// LocalStationsParametersReq class.
	/// </summary>
	public class LocalStationsParametersReq : NetMessage
	{
		public LocalStationsParametersReq(eOriginatorType originatorType) 
			: base(ID_LOCAL_STATION_PARAMETERS_REQ, originatorType)
		{
		}

		public LocalStationsParametersReq(byte[] msg)
		{
			DeSerialize(eSerializationVersion.v1, msg);
		}

		protected override int DeSerialize(eSerializationVersion version, byte[] msg)
		{
			int index = base.DeSerialize(version, msg);

			// An empty body after the header is rejected with -1, so even this request must carry
			// the XML root.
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
				// The body does not depend on any field, so it is identical for each request.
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
				// A null resolver prevents external DTD or entity lookups while the incoming text
				// is loaded.
				doc.XmlResolver = null;
				string str = Encoding.UTF8.GetString(raw, index, count);

				// create document
				doc.LoadXml(str);
				// Nothing is read from the document; success only means the text was well-formed
				// XML.
				return true;
			}
			catch(Exception ex)
			{
				Console.WriteLine("### " + ex.Message);
			}

			// Encoding or parse errors are printed above and reported here as false, which
			// DeSerialize stores in _isValid.
			return false;
		}

		public override string ToString()
		{
			return string.Format("LocalStationsParametersReq:{0}",
				base.ToString());
		}
	}
}

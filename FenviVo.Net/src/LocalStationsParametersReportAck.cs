/*
 * Acknowledges a local station parameters report with a NetMessage that carries no data of its
 * own: its payload is an empty data root element in UTF-8 XML after the base header. DeSerialize
 * lets the base read the header and then only checks that the remaining bytes parse as XML,
 * storing that result in _isValid.
 */
using System;
using System.Xml;
using System.Text;
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
	public class LocalStationsParametersReportAck : NetMessage
	{
		public LocalStationsParametersReportAck(eOriginatorType originatorType) 
			: base(ID_LOCAL_STATION_PARAMETERS_REPORT_ACK, originatorType)
		{
		}

		public LocalStationsParametersReportAck(byte[] msg)
		{
			DeSerialize(eSerializationVersion.v1, msg);
		}

		protected override int DeSerialize(eSerializationVersion version, byte[] msg)
		{
			int index = base.DeSerialize(version, msg);

			// A payload must exist even though nothing is read from it: a message ending at the
			// header returns -1 and _isValid is not set.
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
				// The body depends on no field, so its bytes are the same for every ack.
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
				// With no resolver, external resources named in the incoming document are not
				// fetched during LoadXml.
				doc.XmlResolver = null;
				string str = Encoding.UTF8.GetString(raw, index, count);

				// create document
				doc.LoadXml(str);
				// Only well-formedness is checked; the root's name and contents are never
				// examined, so any well-formed XML counts as a valid ack.
				return true;
			}
			catch(Exception ex)
			{
				Console.WriteLine("### " + ex.Message);
			}

			return false;
		}

		public override string ToString()
		{
			return string.Format("LocalStationsParametersReportAck:{0}",
				base.ToString());
		}
	}
}

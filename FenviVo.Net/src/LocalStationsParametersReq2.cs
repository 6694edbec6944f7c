/*
 * A second form of the local station parameters request, sent under its own message id; like the
 * first form it carries only an empty data root as UTF-8 XML after the base header. Serialize
 * joins header and XML, and DeSerialize lets the base consume the header and marks the message
 * valid when the remaining bytes parse.
 */
using System;
using System.Xml;
using System.Text;
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
	/// <summary>
	/// Summary description for LocalStationsParametersReq2.
	/// </summary>
	public class LocalStationsParametersReq2 : NetMessage
	{
		/// <summary>
		/// Only the message id passed to the base differs from LocalStationsParametersReq; the body
		/// is built the same way.
		/// </summary>
		public LocalStationsParametersReq2(eOriginatorType originatorType) 
			: base(ID_LOCAL_STATION_PARAMETERS_REQ_2, originatorType)
		{
		}

		public LocalStationsParametersReq2(byte[] msg)
		{
			DeSerialize(eSerializationVersion.v1, msg);
		}

		protected override int DeSerialize(eSerializationVersion version, byte[] msg)
		{
			int index = base.DeSerialize(version, msg);

			// On success the returned value is the header end offset, where the XML starts, not
			// the end of the message.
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
				// Clearing the resolver keeps LoadXml from fetching anything the incoming document
				// refers to.
				doc.XmlResolver = null;
				string str = Encoding.UTF8.GetString(raw, index, count);

				// create document
				doc.LoadXml(str);
				// Root name and contents are not checked, so any well-formed document is accepted.
				return true;
			}
			catch(Exception ex)
			{
				Console.WriteLine("### " + ex.Message);
			}

			// Reached only after an exception, whose message has already been printed.
			return false;
		}

		public override string ToString()
		{
			return string.Format("LocalStationsParametersReq2:{0}",
				base.ToString());
		}
	}
}

/*
 * Returns one LocalStationParameters object as a NetMessage with an XML payload following the base
 * header. DataToXml has the object write its node under a data root, and Serialize appends those
 * UTF-8 bytes to the header. DeSerialize, run by the byte[] constructor, lets the base read the
 * header and has XmlToData rebuild the object from the inner XML of that root; XmlToData's success
 * becomes _isValid.
 */
using System;
using System.Xml;
using System.Text;
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
	/// <summary>
	/// LocalStationsParametersResp class.
	/// </summary>
	public class LocalStationsParametersResp : NetMessage
	{
		/// <summary>
		/// Stays null if a received message fails to parse, because XmlToData assigns it only after
		/// LoadXml succeeds and the new object is built.
		/// </summary>
		private LocalStationParameters _params;

		public LocalStationsParametersResp(eOriginatorType originatorType, LocalStationParameters param) 
			: base(ID_LOCAL_STATION_PARAMETERS_RESP, originatorType)
		{
			_params = param;
		}

		public LocalStationsParametersResp(byte[] msg)
		{
			DeSerialize(eSerializationVersion.v1, msg);
		}

		protected override int DeSerialize(eSerializationVersion version, byte[] msg)
		{
			int index = base.DeSerialize(version, msg);

			// A header offset of zero or less, or no bytes after the header, returns -1 without
			// touching _isValid.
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
			int i = 0;

			Util.CopyArray(netMsg, 0, msg, i, netMsg.Length);
			i += netMsg.Length;

			Util.CopyArray(xmlBytes, 0, msg, i, xmlBytes.Length);
			i += xmlBytes.Length;

			return msg;
		}

		protected byte[] DataToXml()
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(string.Format("<{0}></{1}>", "data", "data"));
				// A null _params throws here; the exception is printed and DataToXml returns null.
				_params.ToXmlNode(doc, doc.DocumentElement);
				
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
				string str = Encoding.UTF8.GetString(raw, index, count);
				XmlDocument doc = new XmlDocument();
				// Without a resolver, no external resources referenced by the received XML are
				// loaded.
				doc.XmlResolver = null;

				// create document
				doc.LoadXml(str);

				// The data wrapper is stripped by passing the root's inner XML, so the constructor
				// receives the parameters element itself.
				_params = new LocalStationParameters(doc.DocumentElement.InnerXml);
				return true;
			}
			catch(Exception ex)
			{
				Console.WriteLine("### " + ex.Message);
			}

			return false;
		}

		//
		// *** Props ***
		//
		public LocalStationParameters Parameters
		{
			get { return _params; }
		}

		public override string ToString()
		{
			return string.Format("LocalStationsParametersResp:{0};params={1}",
				base.ToString(), _params);
		}
	}
}

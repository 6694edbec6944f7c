/*
 * Carries one LocalStationParameters object as a NetMessage with an XML payload after the base
 * header. On send, DataToXml has the parameters object write its own node under a data root, and
 * Serialize appends those UTF-8 bytes to the base header bytes. On receive, the byte[] constructor
 * runs DeSerialize: the base consumes the header and XmlToData rebuilds the parameters from the
 * root's inner XML, its outcome setting _isValid.
 */
using System;
using System.Xml;
using System.Text;
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
	/// <summary>
	/// LocalStationsParametersReport class.
	/// </summary>
	public class LocalStationsParametersReport : NetMessage
	{
		/// <summary>
		/// Set by the sending constructor or by XmlToData; it stays null when a received message
		/// fails to parse, since the assignment comes after LoadXml.
		/// </summary>
		private LocalStationParameters _params;

		public LocalStationsParametersReport(eOriginatorType originatorType, LocalStationParameters param) 
			: base(ID_LOCAL_STATION_PARAMETERS_REPORT, originatorType)
		{
			_params = param;
		}

		public LocalStationsParametersReport(byte[] msg)
		{
			DeSerialize(eSerializationVersion.v1, msg);
		}

		protected override int DeSerialize(eSerializationVersion version, byte[] msg)
		{
			int index = base.DeSerialize(version, msg);

			// A header offset of zero or less, or no bytes after the header, returns -1 without
			// setting _isValid.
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
				// If _params is null this call throws, the exception is printed below and
				// DataToXml returns null.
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
				doc.XmlResolver = null;

				// create document
				doc.LoadXml(str);

				// Only the inner XML of the data root is handed over, so the
				// LocalStationParameters constructor sees its own element without the wrapper.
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
			// _params is formatted through its own ToString.
			return string.Format("LocalStationsParametersReport:{0};params={1}",
				base.ToString(), _params);
		}
	}
}

/*
 * Carries a list of LocalStationParameters as a NetMessage with an XML payload after the base
 * header. DataToXml lets each entry write its own node under a data root, and Serialize appends
 * those UTF-8 bytes to the header. On receive, the byte[] constructor runs DeSerialize; the base
 * reads the header and XmlToData turns each local_station_params child of the root back into an
 * entry, dropping those whose IP is empty.
 */
using System;
using System.Collections;
using System.Text;
using System.Xml;
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
	/// <summary>
	/// LocalStationsParametersResp2 class.
	/// </summary>
	public class LocalStationsParametersResp2 : NetMessage
	{
		/// <summary>
		/// Starts as an empty list so it is never null; the sending constructor copies the caller's
		/// entries in with AddRange, so later changes to the caller's list do not reach this
		/// message, and a null argument throws ArgumentNullException.
		/// </summary>
		private ArrayList _params = new ArrayList();
		
		public LocalStationsParametersResp2(eOriginatorType originatorType, ArrayList paramz) 
			: base(ID_LOCAL_STATION_PARAMETERS_RESP_2, originatorType)
		{
			_params.AddRange(paramz);
		}

		public LocalStationsParametersResp2(byte[] msg)
		{
			DeSerialize(eSerializationVersion.v1, msg);
		}

		protected override int DeSerialize(eSerializationVersion version, byte[] msg)
		{
			int index = base.DeSerialize(version, msg);

			// The returned offset on success is where the XML starts, not the end of the message.
			if(index > 0 && msg.Length - index > 0)
			{
				_isValid = XmlToData(msg, index, msg.Length - index);
				return index;
			}

			return -1;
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
				
				// Each item is cast to LocalStationParameters as the loop runs, so an element of
				// another type throws, is caught below, and DataToXml returns null.
				foreach(LocalStationParameters p in _params)
				{
					p.ToXmlNode(doc, doc.DocumentElement);
				}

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
				// With no resolver, LoadXml leaves external references in the received text
				// unresolved.
				doc.XmlResolver = null;

				// create document
				doc.LoadXml(str);

				// The entries are the local_station_params children of the <data> root.
				XmlNodeList nodes = doc.FirstChild.SelectNodes("local_station_params");
				foreach(XmlNode node in nodes)
				{
					// Each node is parsed again from its own outer XML, so the constructor
					// receives the local_station_params element itself.
					LocalStationParameters p = new LocalStationParameters(node.OuterXml);
					// Skip empty params, in case of a reply that does not have any params.
					if (p.IP.Length > 0)
					{
						_params.Add(p);
					}
				}

				// An empty list still counts as success, e.g. a data root with no children or only
				// entries with empty IPs.
				return true;
			}
			catch(Exception ex)
			{
				Console.WriteLine("### " + ex.Message);
			}

			// Entries added before a failure stay in _params even though false is returned.
			return false;
		}

		//
		// *** Props ***
		//
		public ArrayList Parameters
		{
			get { return _params; }
		}

		public override string ToString()
		{
			// Logs only the number of entries, not their contents.
			return string.Format("LocalStationsParametersResp2:{0};params={1}",
				base.ToString(), _params.Count);
		}
	}
}

/*
 * Carries a list of GrabberStatus entries plus sender and receiver names as a NetMessage whose
 * payload, after the base header, is UTF-8 XML. Serialize puts the base header bytes first and
 * appends the XML built by GrabberStatusListToXml, where each GrabberStatus writes its own node
 * under the grab_stat_lst root. The byte[] constructor runs DeSerialize, which lets the base class
 * consume the header and hands the remaining bytes to XmlToBroadcasterStatusList. That method
 * fills the list and also overwrites _sender and _receiver from the sndr and rcvr nodes.
 */
using System;
using System.Text;
using System.Xml;
using System.Collections;
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
	/// <summary>
	/// GrabberStatusResp class.
	/// </summary>
	public class GrabberStatusResp : NetMessage
	{
		/// <summary>
		/// Holds GrabberStatus objects; the sending constructors keep the caller's list by
		/// reference, so entries added to it after construction still appear in the serialized XML.
		/// </summary>
		private ArrayList	_grabberStatusList = null;
		private string		_sender = "";
		private string		_receiver = "";
		/// <summary>
		/// Read only while serializing, where it is passed to each GrabberStatus.ToXmlNode; the
		/// byte[] constructor leaves it false.
		/// </summary>
		private bool		_image2HexString = false;

		public GrabberStatusResp(eOriginatorType originatorType, string sender, ArrayList grabberStatusList, string receiver) 
			: base(ID_GRABBER_STATUS_RESP, originatorType)
		{
			_grabberStatusList = grabberStatusList;
			_sender = sender;
			_receiver = receiver;
		}

		public GrabberStatusResp(eOriginatorType originatorType, string sender, ArrayList grabberStatusList, string receiver, bool image2HexString)
			: base(ID_GRABBER_STATUS_RESP, originatorType)
		{
			_grabberStatusList = grabberStatusList;
			_sender = sender;
			_receiver = receiver;
			_image2HexString = image2HexString;
		}


		public GrabberStatusResp(byte[] msg)
		{
			DeSerialize(eSerializationVersion.v1, msg);
		}

		protected override int DeSerialize(eSerializationVersion version, byte[] msg)
		{
			int index = base.DeSerialize(version, msg);

			// The base returns the offset where its header ends; an offset of zero or less, or no
			// bytes after it, gives -1 and leaves _isValid untouched.
			if(index > 0 && msg.Length - index > 0)
			{
				// XmlToBroadcasterStatusList catches its own errors and then returns an empty or
				// partial list, so the message is still marked valid. The returned offset is where
				// the XML starts, not where it ends.
				_grabberStatusList = XmlToBroadcasterStatusList(msg, index, msg.Length - index);
				_isValid = true;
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
			byte[] xmlBytes = GrabberStatusListToXml();
			// The buffer is exactly header plus XML, e.g. a 20-byte header and 300 bytes of XML
			// give 320 bytes.
			byte[] msg = new byte[netMsg.Length + xmlBytes.Length];
			int index = 0;

			Util.CopyArray(netMsg, 0, msg, index, netMsg.Length);
			index += netMsg.Length;

			Util.CopyArray(xmlBytes, 0, msg, index, xmlBytes.Length);
			index += xmlBytes.Length;

			return msg;
		}

		public ArrayList GrabberStatus
		{
			get { return _grabberStatusList; }
		}

		public string Sender
		{
			get { return _sender; }
		}

		public string Receiver
		{
			get { return _receiver; }
		}

		public override string ToString()
		{
			return string.Format("GrabberStatusResp:{0};sender={1};grabbers={2};receiver{3}", base.ToString(), _sender, _grabberStatusList.Count, _receiver);
		}

		
		/// <summary>
		/// returns a byte[] object that consists of an xml containing GrabberStatus data
		/// <grab_stat_lst>
		///		<sndr>
		///		<rcvr>
		///		<grab_stat>
		///		<grab_stat>
		///		<grab_stat>
		///		<grab_stat>
		///		.
		///		.
		///	</grab_stat_lst>
		/// </summary>
		/// <returns></returns>
		private byte[] GrabberStatusListToXml()
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				// Builds the grab_stat_lst root; sndr, rcvr and then one node per GrabberStatus
				// are appended to it in that order.
				doc.LoadXml(string.Format("<{0}></{1}>", "grab_stat_lst", "grab_stat_lst"));

				//
				// add sender node
				//
				XmlElement node = doc.CreateElement("sndr");
				node.InnerText = _sender;
				doc.DocumentElement.AppendChild(node);
				
				//
				// add receiver node
				//
				node = doc.CreateElement("rcvr");
				node.InnerText = _receiver;
				doc.DocumentElement.AppendChild(node);

				//
				// start adding grabbers stat
				//
				foreach(GrabberStatus gs in _grabberStatusList)
				{
					gs.ToXmlNode(doc, doc.DocumentElement, _image2HexString);
				}
				
				// On any exception while building, the message is printed and null is returned
				// instead of bytes.
				return Encoding.UTF8.GetBytes(doc.OuterXml);
			}
			catch(Exception ex)
			{
				Console.WriteLine("### " + ex.Message);
				return null;
			}
		}


		/// <summary>
		/// Returns an ArrayList that consists of GrabberStatus from the XML string.
		/// </summary>
		/// <param name="raw"></param>
		/// <param name="index"></param>
		/// <param name="count"></param>
		/// <returns></returns>
		public ArrayList XmlToBroadcasterStatusList(byte[] raw, int index, int count)
		{
			ArrayList grabberStatusList = new ArrayList();

			try
			{
				XmlDocument doc = new XmlDocument();
				// With no resolver, LoadXml does not fetch external resources such as DTDs named
				// in the incoming bytes.
				doc.XmlResolver = null;
				string sxml = Encoding.UTF8.GetString(raw, index, count);
				doc.LoadXml(sxml);
				
				//
				// get this sender & reciever from messag
				//
				_sender = Util.GetXmlNodeData(doc, "/grab_stat_lst/sndr");
				_receiver = Util.GetXmlNodeData(doc, "/grab_stat_lst/rcvr");

				//
				// try to get broadcasterStats
				//
				XmlNodeList nodes = doc.SelectNodes("/grab_stat_lst/grab_stat");
				foreach(XmlNode node in nodes)
				{
					//
					// in select node we also get the node itself 
					//
					if(node.Name.Equals("grab_stat"))
					{
						// Each grab_stat element is parsed again from its own outer XML by the
						// GrabberStatus constructor.
						grabberStatusList.Add(new GrabberStatus(node.OuterXml));
					}
				}
			}
			catch(Exception ex)
			{
				// A failure partway keeps the entries already added, and that partial list is
				// returned.
				Console.WriteLine("### " + ex.Message);
			}

			return grabberStatusList;
		}
	}
}

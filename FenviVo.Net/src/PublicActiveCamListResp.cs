/*
 * Carries a list of grabber status entries plus a sender and receiver name in one network message,
 * laid out as the base message header followed by a UTF-8 XML body. Serialize appends the output
 * of GrabberStatusListToXml to the header bytes. The byte-array constructor runs DeSerialize,
 * which reads the header through the base class and passes the rest to XmlToBroadcasterStatusList.
 * That method returns the list and also overwrites _sender and _receiver, so the three fields are
 * filled together from one parse.
 */
using System;
using System.Xml;
using System.Text;
using System.Collections;
using FenviVo.Generic;
using FenviVo.Common;

namespace FenviVo.Net
{
	public class PublicActiveCamListResp : NetMessage
	{
		/// <summary>
		/// Holds GrabberStatus items; the XML writer casts every element to that type.
		/// </summary>
		private ArrayList _grabberStatusList = null;
		private string _sender = "";
		private string _receiver = "";

		/// <summary>
		/// Class Constructor
		/// </summary>
		public PublicActiveCamListResp(  eOriginatorType originatorType,
										 string sender,
										 ArrayList grabberStatusList,
										 string receiver)
			: base(NetMessage.ID_PUBLIC_ACTIVE_CAM_LIST_RESP, originatorType)
		{
			// The caller's list is stored by reference, so later changes to it show up in the
			// serialized output.
			_grabberStatusList = grabberStatusList;
			_sender = sender;
			_receiver = receiver;
		}

		/// <summary>
		/// Deserializes this object
		/// </summary>
		public PublicActiveCamListResp(byte[] msg)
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
			// The base returns the offset where its header ends, or a value of zero or less when
			// the header can't be read.
			int index = base.DeSerialize(version, msg);

			// Both a readable header and at least one body byte are needed; a header-only message
			// returns -1.
			if (index > 0 && msg.Length - index > 0)
			{
				// The body runs from the header end to the array end, e.g. a 100-byte message with
				// a 20-byte header gives XML at offset 20, 80 bytes long.
				_grabberStatusList = XmlToBroadcasterStatusList(msg, index, msg.Length - index);
				_isValid = true;
				return index;
			}
			return -1;
		}

		/// <summary>
		/// Serializes this object
		/// </summary>
		public override byte[] Serialize(eSerializationVersion version)
		{
			// The header is written first so that the receiver's base DeSerialize can find where
			// the XML starts.
			byte[] baseArray = base.Serialize(version);
			byte[] broadcastArray = this.GrabberStatusListToXml();

			// For example, a 20-byte header and 80 bytes of XML give a 100-byte buffer, with the
			// XML starting at offset 20.
			byte[] resp = new byte[baseArray.Length + broadcastArray.Length];
			int index = 0;

			Util.CopyArray(baseArray, 0, resp, index, baseArray.Length);
			index += baseArray.Length;

			Util.CopyArray(broadcastArray, 0, resp, index, broadcastArray.Length);
			index += broadcastArray.Length;

			return resp;
		}

		/// <summary>
		/// Accessor
		/// </summary>
		public ArrayList GrabberStatus
		{
			get { return _grabberStatusList; }
		}
		/// <summary>
		/// Accessor
		/// </summary>
		public string Sender
		{
			get { return _sender; }
		}

		/// <summary>
		/// Accessor
		/// </summary>
		public string Receiver
		{
			get { return _receiver; }
		}

		/// <summary>
		/// This function overrides base class functionality
		/// <para/>
		/// </summary>
		public override string ToString()
		{
			// The grabbers field is the list count, so _grabberStatusList must be non-null here.
			return String.Format(	"PublicActiveCamListResp:{0};" +
									"sender={1};grabbers={2};receiver{3}",
									base.ToString(),
									_sender,
									_grabberStatusList.Count,
									_receiver );
		}

        /// <summary>
        /// Convert broadcasters status list to XML format.
        /// </summary>
        /// <returns></returns>
        private byte[] GrabberStatusListToXml()
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                // The root element is grab_stat_lst, the same root the reader's XPath expressions
                // start from.
                xmlDoc.LoadXml(string.Format("<{0}></{1}>", "grab_stat_lst", "grab_stat_lst"));

                XmlElement elem = xmlDoc.CreateElement("sndr");
                elem.InnerText = _sender;
                xmlDoc.DocumentElement.AppendChild(elem);

                elem = xmlDoc.CreateElement("rcvr");
                elem.InnerText = _receiver;
                xmlDoc.DocumentElement.AppendChild(elem);

                // Each GrabberStatus appends its own node under the root, after sndr and rcvr, and
                // in list order.
                foreach (GrabberStatus broadcastStatus in _grabberStatusList)
                {
                    broadcastStatus.ToXmlNode(xmlDoc, xmlDoc.DocumentElement);
                }

                return Encoding.UTF8.GetBytes(xmlDoc.OuterXml);
            }
            catch (Exception se)
            {
                // Any exception, including a non-GrabberStatus item in the list, ends here and the
                // method returns null.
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
        public ArrayList XmlToBroadcasterStatusList( byte[] raw, int index, int count)
        {
            ArrayList broadcastList = new ArrayList();
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                // Setting the resolver to null stops the document from fetching external resources
                // while it loads.
                xmlDoc.XmlResolver = null;
                string str = Encoding.UTF8.GetString(raw, index, count);
                xmlDoc.LoadXml(str);

                // The sender and receiver fields are set as a side effect, before the status
                // entries are read.
                _sender = Util.GetXmlNodeData(xmlDoc, "/grab_stat_lst/sndr");
                _receiver = Util.GetXmlNodeData(xmlDoc, "/grab_stat_lst/rcvr");
  
                XmlNodeList xmlNodeList = xmlDoc.SelectNodes("/grab_stat_lst/grab_stat");

                foreach (XmlNode n in xmlNodeList)
                {
                    // The XPath already matches only grab_stat children of the root, so every
                    // selected node passes this test.
                    if (n.Name.Equals("grab_stat"))
                    {
                        broadcastList.Add(new GrabberStatus(n.OuterXml));
                    }
                }
            }
            catch (Exception se)
            {
                // After an exception the list keeps the entries added before the failure, and the
                // sender and receiver may already be set.
                System.Console.WriteLine("### " + se.Message);
            }
            return broadcastList;
        }
    }
}

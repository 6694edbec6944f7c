/*
 * Announces a motion detection on a camera with an XML payload after the NetMessage header: the
 * camera Guid, the preview bytes as hex, a timestamp in Unix milliseconds and a list of recipient
 * strings. DataToXml builds the document and returns its UTF-8 bytes, and Serialize appends them
 * to the header. On receipt, DeSerialize hands every byte after the header to XmlToData, whose
 * success alone decides whether the message is valid.
 */
using System;
using System.Text;
using System.Xml;
using System.Collections;
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
	//============================================================
	// class MotionDetectionNotification2
	//============================================================
	public partial class MotionDetectionNotification2 : NetMessage
	{
		private Guid			_cam = Guid.Empty;
		private DateTime		_timestamp	 = DateTime.Now;
		private byte[]			_preview = null;
		/// <summary>
		/// Entries are read as strings both when written and when read back.
		/// </summary>
		private ArrayList		_recipients = new ArrayList();
	
		public MotionDetectionNotification2( eOriginatorType originatorType, Guid cam, byte[] preview, ArrayList recipients ) : base( NetMessage.ID_MOTION_DETECTION_NOTIFICATION_2, originatorType )
		{
			_cam		= cam;
			_preview	= preview;
			_recipients	= recipients;
		}

		public MotionDetectionNotification2( byte[] msg )
		{
			DeSerialize( eSerializationVersion.v1, msg );
		}

		protected override int DeSerialize( eSerializationVersion version, byte[] msg )
		{
			int	next = base.DeSerialize( version, msg );

			// Any payload byte is enough here, since the XML parse decides validity; the header
			// end is returned because the XML runs to the end of the buffer.
			if( next > 0  &&  msg.Length - next > 0 )
			{
				_isValid = XmlToData( msg, next, msg.Length - next );
				return next;
			}

			return -1;
		}

		public override byte[] Serialize( eSerializationVersion version )
		{
			byte[]	header = base.Serialize( version );
			byte[]	xml = DataToXml();
			byte[]	data = new byte[header.Length + xml.Length];

			int pos = 0;

			Util.CopyArray( header, 0, data, pos, header.Length );
			pos += header.Length;

			Util.CopyArray( xml, 0, data, pos, xml.Length );
			pos += xml.Length;

			return data;
		}

		protected byte[] DataToXml()
		{
			try
			{
				XmlDocument xd	  = new XmlDocument();
				// Starts with an empty data root, to which each field is added as a child element.
				xd.LoadXml( string.Format( "<{0}></{1}>", "data", "data" ) );

				XmlNode xn  = xd.CreateElement( "guid" );
				xn.InnerText= _cam.ToString();
				xd.DocumentElement.AppendChild( xn );

				xn			= xd.CreateElement( "preview" );
				// The preview is written as hex with no separator, two characters per byte.
				xn.InnerText= Util.ByteArray2HexString(_preview,"");
				xd.DocumentElement.AppendChild( xn );

				xn			= xd.CreateElement( "ts" );
				// The timestamp goes as Unix milliseconds in decimal text, read back by the
				// matching Util call.
				xn.InnerText= Util.DateTimeToUnixMilliseconds(_timestamp).ToString();
				xd.DocumentElement.AppendChild( xn );

				XmlNode recipientsNode = xd.CreateElement("recipients");
				xd.DocumentElement.AppendChild(recipientsNode);
				// Each entry is cast to string, so a non-string entry throws and the catch returns
				// null.
				foreach (string recipient in _recipients)
				{
					xn = xd.CreateElement("recipient");
					xn.InnerText = recipient;
					recipientsNode.AppendChild(xn);
				}

				return Encoding.UTF8.GetBytes( xd.OuterXml );
			}
			catch( Exception e )
			{
				System.Console.WriteLine( "### " + e.Message );
				return null;
			}
		}

		/// <summary>
		/// Reads back what DataToXml writes; a missing or malformed guid makes the message invalid.
		/// </summary>
		protected bool XmlToData( byte[] raw, int index, int count )
		{
			try
			{
				XmlDocument xd = new XmlDocument();
				// With no resolver set, the parser fetches no external DTDs or entities named in
				// the received text.
				xd.XmlResolver = null;
				xd.LoadXml( Encoding.UTF8.GetString( raw, index, count ) );

				_cam		= new Guid( Util.GetXmlNodeData( xd.DocumentElement, "guid" ) );
				_preview	= Util.HexString2ByteArray( Util.GetXmlNodeData( xd.DocumentElement, "preview" ) );
				// A missing ts element falls back to 0, which becomes the Unix epoch.
				_timestamp	= Util.UnixMillisecondsToDateTime( Util.GetXmlNodeData( xd.DocumentElement, "ts", 0L ) );

				// The list is rebuilt from scratch, so a message without recipients yields an
				// empty list rather than keeping the old one.
				_recipients = new ArrayList();
				foreach( XmlNode xn in xd.DocumentElement.SelectNodes( "recipients/recipient" ) )
				{
					_recipients.Add( xn.InnerText );
				}

				return true;
			}
			catch( Exception e )
			{
				System.Console.WriteLine( "### " + e.Message );
			}
			return false;
		}

		public Guid Cam
		{
			get { return _cam; }
		}

		public DateTime Timestamp
		{
			get { return _timestamp; }
		}

		public byte[] Preview
		{
			get { return _preview; }
		}
		public ArrayList Recipients
		{
			get { return _recipients; }
		}
		public override string ToString()
		{
			return string.Format( "MotionDetectionNotification2: {0}, cam: {1}, time: {2}, preview: {3}, recip: {4}", base.ToString(), _cam, _timestamp, _preview, _recipients );
		}
	}
}

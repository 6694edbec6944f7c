/*
 * Reports an outgoing queue size as a small XML document after the NetMessage header, with a data
 * root holding one size element. DataToXml writes the number as text, and Serialize appends those
 * UTF-8 bytes to the header. DeSerialize, run by the byte-array constructor, passes all bytes
 * after the header to XmlToData and sets validity from whether that parse succeeds.
 */
using System;
using System.Text;
using System.Xml;
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
	//============================================================
	// class OutQueueSizeReport
	//============================================================
	public class OutQueueSizeReport : NetMessage
	{
		private int	_size;

		public OutQueueSizeReport( eOriginatorType originatorType, int size ) : base( NetMessage.ID_OUT_QUEUE_SIZE_REPORT, originatorType )
		{
			_size = size;
		}

		public OutQueueSizeReport( byte[] msg )
		{
			DeSerialize( eSerializationVersion.v1, msg );
		}
    
		protected override int DeSerialize( eSerializationVersion version, byte[] msg )
		{
			int	next = base.DeSerialize( version, msg );

			// At least one byte must follow the header; the header end is returned because the XML
			// takes the rest of the buffer.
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
				xd.LoadXml( string.Format( "<{0}></{1}>", "data", "data" ) );

				XmlNode xn	= xd.CreateElement( "size" );
				// The size goes as decimal text, e.g. 42 becomes the element text 42.
				xn.InnerText= _size.ToString();
				xd.DocumentElement.AppendChild( xn );

				return Encoding.UTF8.GetBytes( xd.OuterXml );
			}
			catch( Exception e )
			{
				System.Console.WriteLine( "### " + e.Message );
				return null;
			}
		}
		protected bool XmlToData( byte[] raw, int index, int count  )
		{
			try
			{
				XmlDocument xd = new XmlDocument();
				// With no resolver set, the parser fetches no external DTDs or entities named in
				// the received text.
				xd.XmlResolver = null;
				string		xml = Encoding.UTF8.GetString( raw, index, count );
				xd.LoadXml( xml );
			
				// 0 is passed as the default value for size.
				_size = Util.GetXmlNodeData( xd.DocumentElement, "size", 0 );
				return true;
			}
			catch( Exception e )
			{
				// A parse failure is logged and turned into false, which leaves the message
				// invalid.
				System.Console.WriteLine( "### " + e.Message );
			}

			return false;
		}
		public int Size
		{
			get { return _size; }
		}

		public override string ToString()
		{
			return string.Format( "OutQueueSizeReport:{0};size={1}", base.ToString(), _size );
		}
	}
}

/*
 * Requests the list of public active cameras for a user, carrying the login, the requester's IP
 * endpoint and a grabber mode as XML after the NetMessage header. DataToXml nests the address and
 * port under an ip element and writes the mode as its numeric byte value, and Serialize appends
 * the UTF-8 bytes to the header. DeSerialize, run by the byte-array constructor, passes the rest
 * of the buffer to XmlToData, which rebuilds the endpoint and sets validity from whether parsing
 * succeeds.
 */
using System;
using System.Xml;
using System.Net;
using System.Text;
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
	//============================================================
	// class PublicActiveCamListReq
	//============================================================
	public class PublicActiveCamListReq : NetMessage
	{
		private IPEndPoint			_originatorIP = null;
		private string				_user = "";
		private eGrabberMode		_mode = eGrabberMode.none;

		public PublicActiveCamListReq( eOriginatorType originatorType, string user, eGrabberMode mode, IPEndPoint originatorIP ) : base( NetMessage.ID_PUBLIC_ACTIVE_CAM_LIST_REQ, originatorType )
		{
			_originatorIP	= originatorIP;
			_user			= user;
			_mode			= mode;
		}

		public PublicActiveCamListReq( byte[] msg )
		{
			DeSerialize( eSerializationVersion.v1, msg );
		}

		protected override int DeSerialize( eSerializationVersion version, byte[] msg )
		{
			int	next = base.DeSerialize( version, msg );

			// At least one byte must follow the header; the header end is returned because the XML
			// runs to the end of the buffer.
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

				// <data>
				XmlNode xn  = xd.CreateElement( "login" );
				xn.InnerText= _user;
				xd.DocumentElement.AppendChild( xn );

				// <data>
				//    <ip>
				XmlNode ipNode = xd.CreateElement( "ip" );
				xd.DocumentElement.AppendChild( ipNode );

				//      <addr>
				xn			= xd.CreateElement( "addr" );
				// The address goes as text, dotted for IPv4 and colon form for IPv6, and
				// IPAddress.Parse reads it back.
				xn.InnerText= _originatorIP.Address.ToString();
				ipNode.AppendChild( xn );

				//      <port>
				xn			= xd.CreateElement( "port" );
				xn.InnerText= _originatorIP.Port.ToString();
				ipNode.AppendChild( xn );

				//    <grab_mode>
				xn			= xd.CreateElement( "grab_mode" );
				// The mode goes as its numeric byte value, not as its name, e.g. none becomes its
				// enum number.
				xn.InnerText= ((byte)_mode).ToString();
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
			
				// The paths are absolute from the document root, unlike the child lookups in the
				// other XML messages.
				_user = Util.GetXmlNodeData( xd, "/data/login" );

				// A missing or unparsable address or port throws, and the catch turns that into
				// false, so the message is invalid.
				_originatorIP = new IPEndPoint( IPAddress.Parse( Util.GetXmlNodeData( xd, "/data/ip/addr" ) ), Int32.Parse( Util.GetXmlNodeData( xd, "/data/ip/port" ) ) );

				// A missing grab_mode element falls back to none.
				_mode = (eGrabberMode)Util.GetXmlNodeData( xd, "/data/grab_mode", (byte)eGrabberMode.none );

				return true;
			}
			catch( Exception e )
			{
				System.Console.WriteLine( "### " + e.Message );
			}

			return false;
		}

		public IPEndPoint OriginatorIP
		{
			get{ return _originatorIP; }
		}

		public string User
		{
			get{ return _user; }
		}

		public eGrabberMode Mode
		{
			get { return _mode; }
		}

		public override string ToString()
		{
			return string.Format( "PublicActiveCamListReq:{0}; originator_ip: {1}; user: {2}; mode: {3}", base.ToString(), _originatorIP, _user, _mode );
		}
	}
}

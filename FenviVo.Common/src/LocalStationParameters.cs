/*
 * Holds a station's user, host and IP strings and converts them to and from a local_station_params
 * XML element. ToXmlNode appends that element under a parent node the caller supplies. The string
 * constructor parses such XML through FromXmlNode. Failures in either direction are logged at LOW
 * level and not thrown.
 */
using System;

namespace FenviVo.Common
{
	public class LocalStationParameters
	{
		//local station xml: <local_station_params><user>...</user><host>...</host><ip>...</ip></local_station_params>
		string _user = "";
		string _host = "";
		string _ip = "";
		public LocalStationParameters( string user, string host, string ip )
		{
			_user = user;
			_host = host;
			_ip = ip;
		}
		public LocalStationParameters( string xml )
		{
			FromXmlNode( xml );
		}
		public bool ToXmlNode( System.Xml.XmlDocument doc, System.Xml.XmlNode parent )
		{
			try
			{
				// The root is attached to parent before its children are built, so if a later step
				// throws, a partial element stays in the caller's document while false is
				// returned.
				System.Xml.XmlNode root = doc.CreateElement( "local_station_params" );
				parent.AppendChild( root );

				System.Xml.XmlNode child = null;

				child = doc.CreateElement( "user" );
				child.InnerText = _user;
				root.AppendChild( child );

				child = doc.CreateElement( "host" );
				child.InnerText = _host;
				root.AppendChild( child );

				child = doc.CreateElement( "ip" );
				child.InnerText = _ip;
				root.AppendChild( child );

				return true;

			}
			catch ( Exception exc )
			{
				Generic.Logger.WriteLog( exc.Message, Generic.Logger.LogLevel.LOW );
				Generic.Logger.WriteLog( exc.StackTrace, Generic.Logger.LogLevel.LOW );
				return false;
			}

		}
		void FromXmlNode( string xml )
		{
			try
			{
				// If loading or reading throws, the error is logged; fields not yet assigned keep
				// their empty-string initial values, and fields already read keep what was read.
				System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
				doc.LoadXml( xml );

				_user = Generic.Util.GetXmlNodeData( doc.FirstChild, "user" );
				_host = Generic.Util.GetXmlNodeData( doc.FirstChild, "host" );
				_ip = Generic.Util.GetXmlNodeData( doc.FirstChild, "ip" );
			}
			catch ( Exception exc )
			{
				Generic.Logger.WriteLog( exc.Message, Generic.Logger.LogLevel.LOW );
				Generic.Logger.WriteLog( exc.StackTrace, Generic.Logger.LogLevel.LOW );
			}
			
		}

		public string User
		{
			get{ return _user; }
		}
		public string Host
		{
			get{ return _host; }
		}
		public string IP
		{
			get{ return _ip; }
		}

		public override string ToString()
		{
			return string.Format("{0}/{1}/{2}", _user, _host, _ip);
		}


		
	}
}

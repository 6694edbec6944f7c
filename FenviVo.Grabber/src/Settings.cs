/*
 * Holds the grabber's configuration. The user's login and password, the update-check flag and two
 * settings URLs are kept in an XML file, grabber.xml unless another name is given. Client
 * settings, service policy, transport choices and the authentication flag exist only in memory.
 * Load reads the file, or writes a new one if it is absent, then rebuilds the user and client
 * settings. The ClientSettings setter then picks a PresenceServer resolver when the signaling
 * channel is HTTP and a DedicatedServer otherwise. The User, ClientSettings and CheckForUpdate
 * setters mark the object dirty and raise Modified; Save clears the flag, and the finalizer saves
 * if it is still set.
 */
using System;
using System.Xml;
using Microsoft.Win32;
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Grabber
{
	public class Settings
	{
		private const string REG_KEY_FENVIVO_GRABBER = @"Software\GLS";
		
		private const string REG_VALUE_GUID		   = "guid";

		/// <summary>
		/// Written to every saved file. Files at version 2 or later hold a base64 password, while a
		/// file without a version node reads as 1 and its password is used unchanged.
		/// </summary>
		private const int VERSION = 2;

		private const string VERSION_NODE_XPATH			= "/grab/version";
		private const string LOGIN_NODE_XPATH			= "/grab/user_inf/login";
		private const string PASSWORD_NODE_XPATH		= "/grab/user_inf/psw";
		private const string CHECK_FOR_UPDATE_XPATH		= "/grab/check_for_update";
		private const string IP_SETTINGS_URL_XPATH		= "/grab/ip_settings_url";
		private const string CLIENT_SETTINGS_URL_XPATH	= "/grab/client_settings_url";
		
		private string				_fileName;
		private bool				_isModified;
		private ServerIPResolver	_presenceServer;
		private ServicePolicy		_servicePolicy;
		private UserInfo			_user;
		private bool				_isAuthenticated;
		private ClientSettings		_clientSettings;
		private	bool				_directBroadcast;
		private eTransport			_mediaTransport;
		private string			    _clientSettingsUrl;
		private string				_ipSettingsUrl;
		private	bool				_checkForUpdateOnStartup;
		
		public event EventHandler Modified;

		/// <summary>
		/// Marks the object dirty even when no handler is subscribed.
		/// </summary>
		private void NotifyModifiedListeners()
		{
			_isModified = true;
			if ( Modified != null )
			{
				Modified( this, EventArgs.Empty );
			}
		}

		public Settings( string file )
		{
			// A null or empty name falls back to grabber.xml, resolved against the current working
			// directory.
			_fileName			= ( file == null || file.Equals("") ) ? @"grabber.xml" : file;
			_isModified			= false;
			_presenceServer		= null;
			_servicePolicy		= null;
			_user				= null;
			_isAuthenticated	= false;
			_clientSettings		= null;
			_directBroadcast	= false;
			_mediaTransport		= eTransport.udp;
			_clientSettingsUrl	= "";
			_ipSettingsUrl		= "";
			_checkForUpdateOnStartup = true;

			SystemDefinitions.CreateMediaFileAssociation();
			_clientSettings = new ClientSettings( "", "" );
			_servicePolicy = new ServicePolicy();
			_user = new UserInfo();
			// The choice here uses default client settings with empty URLs; Load replaces the
			// resolver through the ClientSettings setter.
			if ( _clientSettings.SignalingChannel.Equals( eTransport.http ) )
			{
				_presenceServer = new PresenceServer( "", "" );
			}
			else
			{
				_presenceServer = new DedicatedServer( "", "" );
			}
			// do after presence servers creation
			Logger.Type = _clientSettings.LogLevel;	
			Logger.Url  = _clientSettings.WebLog ? _clientSettings.LogUrl : "";	
		}

		/// <summary>
		/// Writes pending changes when the object is collected; Save catches and logs its own
		/// exceptions.
		/// </summary>
		~Settings()
		{
			if ( _isModified )
				Save();
		}

		public bool	Load()
		{
			bool isSuccess = false;
			XmlDocument doc = new XmlDocument();
			// A missing file is created from the current, freshly constructed values, and the
			// in-memory user stays empty.
			if ( !System.IO.File.Exists( _fileName ) )
				isSuccess = Init();
			else
			try 
			{
				using ( XmlTextReader reader = new XmlTextReader( _fileName ) )
				{
					// Turning off the resolver keeps the reader from fetching external DTDs or
					// entities.
					reader.XmlResolver = null;
					doc.Load( reader );
				}
				
				int version = Util.GetXmlNodeData( doc, VERSION_NODE_XPATH, 1 );
				// Reading Guid opens the registry each time and may create the machine identifier
				// on first use.
				_user = new UserInfo( Util.GetXmlNodeData( doc, LOGIN_NODE_XPATH ), Util.GetXmlNodeData( doc, PASSWORD_NODE_XPATH ), Guid );
				// Loaded users always start at the restricted level.
				_user.Level = UserInfo.eLevel.lRestricted;
				if ( version >= VERSION )
				{
					// Reverses Save's encoding, so a password "abc" stored as "YWJj" reads back as
					// "abc". An invalid base64 value throws here after _user has already been
					// replaced.
					_user.Password = System.Text.Encoding.UTF8.GetString( Convert.FromBase64String( _user.Password ) );
				}
				_checkForUpdateOnStartup = Util.GetXmlNodeData( doc, CHECK_FOR_UPDATE_XPATH, true );
				_ipSettingsUrl			 = Util.GetXmlNodeData( doc, IP_SETTINGS_URL_XPATH );
				_clientSettingsUrl		 = Util.GetXmlNodeData( doc, CLIENT_SETTINGS_URL_XPATH );
				// Through the property, so the presence server is resolved from the ip_settings_url read above.
				ClientSettings			 = new ClientSettings( _clientSettingsUrl, _user.Login );
				Logger.Type = _clientSettings.LogLevel;	
				Logger.Url  = _clientSettings.WebLog ? _clientSettings.LogUrl : "";	
				// Only reached when every step succeeds. Any exception is logged and makes Load
				// return false, and fields assigned before the failure keep their new values.
				isSuccess = true;
			}
			catch ( Exception e )
			{
				Logger.WriteLog( e.Message, Logger.LogLevel.ERROR );
				Logger.WriteLog( e.StackTrace, Logger.LogLevel.ERROR );
			}
			return isSuccess;
		}

		public	bool	Save()
		{
			bool isSuccess = false;
			try
			{
				XmlDocument doc = new XmlDocument();
				// create root node
				doc.LoadXml( "<grab></grab>" );

				// create version node
				XmlNode versionNode = doc.CreateElement( "version" );
				versionNode.InnerText = VERSION.ToString();
				doc.DocumentElement.AppendChild( versionNode );				

				// create user info node
				XmlNode userInfoRoot = doc.CreateElement( "user_inf" );
				doc.DocumentElement.AppendChild( userInfoRoot );

				// create login node
				XmlNode loginNode = doc.CreateElement( "login" );
				loginNode.InnerText = _user.Login;
				userInfoRoot.AppendChild( loginNode );
		
				// create password node
				XmlNode passwordNode = doc.CreateElement( "psw" );
				// Always encoded, which matches the VERSION written above, so Load will decode it.
				passwordNode.InnerText = Convert.ToBase64String( System.Text.Encoding.UTF8.GetBytes( _user.Password ) );
				userInfoRoot.AppendChild( passwordNode );

				// create check updates node
				XmlNode checkForUpdateNode = doc.CreateElement( "check_for_update" ); 
				checkForUpdateNode.InnerText = _checkForUpdateOnStartup.ToString();
				doc.DocumentElement.AppendChild( checkForUpdateNode );

				// create client settings url node
				XmlNode clientSettingsUrlNode = doc.CreateElement( "client_settings_url" ); 
				clientSettingsUrlNode.InnerText = _clientSettingsUrl ;
				doc.DocumentElement.AppendChild( clientSettingsUrlNode );

				// create ip settings url node
				XmlNode ipSettingsUrlNode = doc.CreateElement( "ip_settings_url" ); 
				ipSettingsUrlNode.InnerText = _ipSettingsUrl ;
				doc.DocumentElement.AppendChild( ipSettingsUrlNode );

				// write doc to the file
				XmlTextWriter writer = new XmlTextWriter( _fileName, System.Text.Encoding.UTF8 );
				doc.Save( writer );
				writer.Close();

				_isModified	= false;
				isSuccess	= true;
			}
			catch ( Exception e )
			{
				Logger.WriteLog( e.Message, Logger.LogLevel.ERROR );
				Logger.WriteLog( e.StackTrace, Logger.LogLevel.ERROR );
			}

			return isSuccess;
		}

		/// <summary>
		/// Creates the initial file by calling Save and returns its result.
		/// </summary>
		private bool Init()
		{
			bool isSuccess = false;
			try
			{
				isSuccess = Save();
			}
			catch ( Exception e )
			{
				Logger.WriteLog( e.Message, Logger.LogLevel.ERROR );
				Logger.WriteLog( e.StackTrace, Logger.LogLevel.ERROR );
			}
			return isSuccess;
		}

		public ServerIPResolver		PresenceServer			
		{ 
			get{ return _presenceServer; } 
			// Unlike the other setters, this one does not mark the settings as modified.
			set{ _presenceServer = value; } 
		}

		public UserInfo				User					
		{ 
			get{ return _user; } 
			set{ _user = value; NotifyModifiedListeners(); } 
		}

		public bool					IsAuthenticated			
		{ 
			get{ return _isAuthenticated; } 
			set{ _isAuthenticated = value; } 
		}

		public ServicePolicy		ServicePolicy			
		{ 
			get{ return _servicePolicy; } 
		}

		public ClientSettings		ClientSettings			
		{
			get { return _clientSettings; }
			set 
			{ 
				_clientSettings		= value;
				// The new resolver uses _ipSettingsUrl and the current login, so both must be set
				// first; Load assigns them before calling this setter.
				if ( _clientSettings.SignalingChannel.Equals( eTransport.http ) )
				{
					_presenceServer = new PresenceServer( _ipSettingsUrl, _user.Login );
				}
				else
				{
					_presenceServer = new DedicatedServer( _ipSettingsUrl, _user.Login );
				}
				NotifyModifiedListeners(); 
			}
		}

		public bool					CheckForUpdate			
		{ 
			get{ return _checkForUpdateOnStartup; } 
			set{ _checkForUpdateOnStartup = value; NotifyModifiedListeners(); } 
		}

		public bool					DirectBroadcast			
		{
			// Both flags must be on. Setting true locally while the client settings disallow it
			// still yields false.
			get { return _directBroadcast && _clientSettings.DirectBroadcast; }
			set { _directBroadcast = value; }
		} 

		public eTransport			MediaTransport			
		{
			get { return _mediaTransport; }
			set { _mediaTransport = value; }
		} 

		public string				ClientSettingsUrl		{ get{ return _clientSettingsUrl; } }
		public string				IPSettingsUrl			{ get{ return _ipSettingsUrl; } }

		public Guid					Guid					
		{
			get 
			{
				try
				{
					// Reads the guid value under HKEY_LOCAL_MACHINE\Software\GLS. If it is absent,
					// a new uppercase GUID is stored and returned. Any exception, such as failing
					// to open or create the key, yields Guid.Empty.
					RegistryKey key = Registry.LocalMachine.OpenSubKey( REG_KEY_FENVIVO_GRABBER );
					if ( key != null && (string)key.GetValue( REG_VALUE_GUID ) != null )
					{
						return new Guid( (string)key.GetValue( REG_VALUE_GUID ) );
					}
					else
					{
						key = Registry.LocalMachine.CreateSubKey( REG_KEY_FENVIVO_GRABBER );
						key.SetValue( REG_VALUE_GUID, Guid.NewGuid().ToString().ToUpper() );
						return new Guid( (string)key.GetValue( REG_VALUE_GUID ) );
					}
				}
				catch ( Exception )
				{
					return System.Guid.Empty; 
				}				
			}
		}
	}
}

using FenviVo.Events;
using FenviVo.Common;
using FenviVo.Generic;
using FenviVo.Net;
using System;

namespace FenviVo.Grabber
{
	/// <summary>
	/// Summary description for RegistrationState.
	/// </summary>
	internal class RegistrationState : ConnectedState
	{
		public static RegistrationState	GetInstance()
		{
			if ( _this == null )
				_this = new RegistrationState( GrabControl.eState.sRegistration );
			return _this;
		}
    
		protected RegistrationState( GrabControl.eState state ) : base( state )
		{}
		
		public override void	Init( GrabControl app )
		{
			Logger.WriteLog( "Entering " + ToString(), 8 ); 
			_app = app;
			_app.Settings.User.Login = "";
			_app.Settings.User.Password = "";
			_app.SetUI( this, new UICallbackEventArgs( UICallbackEventArgs.eType.TRAY_ICON_STATE_CHANGE, (byte)_state ) );
			_app.SetUI( this, new UICallbackEventArgs( UICallbackEventArgs.eType.STATUS_BAR_TEXT, "Welcome to FenviVo, please register" ) );
		}
    
		public override void	UnInit()
		{
			_message = null;
			StopControlTimer();
			Logger.WriteLog( "Leaving " + ToString(), 8 ); 
		}
    
		public override void	HandleNetEvent( object sender, NetEventArgs e )
		{
			base.HandleNetEvent( sender, e );

			ushort msgId = NetMessage.ExtractID( e.Data );
			switch ( msgId )
			{
				case 2:
				{
					PingReply reply = new PingReply( e.Data );
					if ( reply.IsValid && eOriginatorType.PROVISIONING_SERVER == reply.OriginatorType )
					{
						_app.HandlePingReply( reply );
					}
					break;
				}
				case 11:
				{
					RegistrationResp reply = new RegistrationResp( e.Data );
					if ( reply.IsValid && eOriginatorType.PROVISIONING_SERVER == reply.OriginatorType )
					{
						switch ( reply.UserAccountStatus )
						{
							case eUserAccountStatus.TO_AUTHENTICATE: 
							case eUserAccountStatus.OKAY_TO_BROADCAST: 
							{
								_app.Settings.Save();
								_app.SetState( AuthenticationState.GetInstance() );
								break;
							}
							default: 
							{
								StopControlTimer();
								_app.SetUI( this, new UICallbackEventArgs( UICallbackEventArgs.eType.STATUS_BAR_TEXT, reply.ErrorDescription ) );
								_app.SetUI( this, new UICallbackEventArgs( UICallbackEventArgs.eType.INFO_POPUP, new Notification( reply.ErrorDescription, 10 * 1000, Notification.eType.ERROR ) ) );
								_app.SetUI( this, new UICallbackEventArgs( UICallbackEventArgs.eType.CMD_ENABLE_CONTROLS ) );
								break;
							}
						}
					}
					break;
				}
				case 13:
				{
					AuthenticationResp reply = new AuthenticationResp( e.Data );
					if ( reply.IsValid && eOriginatorType.PROVISIONING_SERVER == reply.OriginatorType )
					{
						switch ( reply.Result )
						{
							case eAuthenticationResult.SUCCESSFULL: 
							{
								_app.Settings.IsAuthenticated = true;
								_app.SetState( ReadyState.GetInstance() );
								break;
							}
							default: 
							{
								_app.SetUI( this, new UICallbackEventArgs( UICallbackEventArgs.eType.STATUS_BAR_TEXT, reply.ErrorDescription ) );
								_app.SetUI( this, new UICallbackEventArgs( UICallbackEventArgs.eType.INFO_POPUP, new Notification( reply.ErrorDescription, Notification.eType.ERROR ) ) );
								_app.SetUI( this, new UICallbackEventArgs( UICallbackEventArgs.eType.CMD_ENABLE_CONTROLS ) );
								StopControlTimer();
									break;
							}
						}
					}
					break;
				}
				default: 
				{
					break;
				}
			}
		}
    
		public override void	HandleUIEvent( object sender, UIEventArgs e )
		{
			switch( e.Type )
			{
				case UIEventArgs.eType.REGISTER_EVENT:
				{
					_app.SetUI( this, new UICallbackEventArgs( UICallbackEventArgs.eType.STATUS_BAR_TEXT, "Registering, please wait..." ) );
					_message = new RegistrationReq( eOriginatorType.GLS_CLIENT, _app.Settings.User );
					StartControlTimer( 0, 10 * 1000 );
					break;
				}
				case UIEventArgs.eType.AUTHENTICATE_EVENT:
				{
					_app.SetUI( this, new UICallbackEventArgs( UICallbackEventArgs.eType.STATUS_BAR_TEXT, "Authenticating, please wait..." ) );
					_message = new AuthenticationReq( eOriginatorType.GLS_CLIENT, _app.Settings.User );
					StartControlTimer( 0, 5 * 1000 );
					break;
				}
				default: 
				{
					break;
				}
			}
		}
    
		public override void	HandleInternalEvent( object sender, InternalEventArgs e )
		{}
			
		public override void	HandleErrorEvent( object sender, ErrorEventArgs e )
		{}
		
		public override string	ToString()
		{
			return "RegistrationState";
		}

		protected static RegistrationState	_this = null;
	}
}

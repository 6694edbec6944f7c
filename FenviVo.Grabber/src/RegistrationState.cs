/*
 * Grabber control state for registering or signing in a user. Entering it clears the stored login
 * and password and prompts the UI to register. A register or authenticate UI event builds the
 * matching request from the current user settings and starts the inherited control timer.
 * Responses from the presence server drive the outcome. A successful registration saves the
 * settings and moves to authentication, and a successful authentication marks the settings
 * authenticated and moves to ready. Any failure stops the timer, shows the server's error text and
 * re-enables the UI controls.
 */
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
		/// <summary>
		/// Lazily creates the single instance; later calls return the same object.
		/// </summary>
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
			Logger.WriteLog( "Entering " + ToString(), Logger.LogLevel.INFO ); 
			_app = app;
			// The fields of the existing UserInfo are changed in place, so the Settings.User
			// setter never runs and no Modified event is raised.
			_app.Settings.User.Login = "";
			_app.Settings.User.Password = "";
			_app.SetUI( this, new UICallbackEventArgs( UICallbackEventArgs.eType.tControlStateChanged, (byte)_state ) );
			_app.SetUI( this, new UICallbackEventArgs( UICallbackEventArgs.eType.tSetStatusMessage, "Welcome to FenviVo, please register" ) );
		}
    
		public override void	UnInit()
		{
			// Clears the pending request and stops the timer so that neither carries over into the
			// next state.
			_message = null;
			StopControlTimer();
			Logger.WriteLog( "Leaving " + ToString(), Logger.LogLevel.INFO ); 
		}
    
		public override void	HandleNetEvent( object sender, NetEventArgs e )
		{
			base.HandleNetEvent( sender, e );

			switch ( NetMessage.ExtractID( e.Data ) )
			{
				case NetMessage.ID_PING_REPLY:
				{
					PingReply reply = new PingReply( e.Data );
					if ( reply.IsValid && eOriginatorType.presence_server == reply.OriginatorType )
					{
						_app.HandlePingReply( reply );
					}
					break;
				}
				case NetMessage.ID_REGISTRATION_RESP:
				{
					RegistrationResp reply = new RegistrationResp( e.Data );
					if ( reply.IsValid && eOriginatorType.presence_server == reply.OriginatorType )
					{
						switch ( reply.UserAccountStatus )
						{
							case eUserAccountStatus.sValid: 
							case eUserAccountStatus.sAboutToExpire: 
							{
								// Saves the settings file before leaving, so the registered
								// credentials are written out.
								_app.Settings.Save();
								_app.SetState( AuthenticationState.GetInstance() );
								break;
							}
							default: 
							{
								// A rejected registration ends the timer cycle for the pending
								// request, then reports the server's error description.
								StopControlTimer();
								_app.SetUI( this, new UICallbackEventArgs( UICallbackEventArgs.eType.tSetStatusMessage, reply.ErrorDescription ) );
								_app.SetUI( this, new UICallbackEventArgs( UICallbackEventArgs.eType.tShowPopupNotifier, new Notification( reply.ErrorDescription, 10 * 1000, Notification.eType.tError ) ) );
								_app.SetUI( this, new UICallbackEventArgs( UICallbackEventArgs.eType.tEnableControls ) );
								break;
							}
						}
					}
					break;
				}
				case NetMessage.ID_AUTHENTICATION_RESP:
				{
					AuthenticationResp reply = new AuthenticationResp( e.Data );
					if ( reply.IsValid && eOriginatorType.presence_server == reply.OriginatorType )
					{
						switch ( reply.Result )
						{
							case eAuthenticationResult.rOk: 
							{
								// The flag is set before the switch, so the ready state already
								// sees an authenticated user.
								_app.Settings.IsAuthenticated = true;
								_app.SetState( ReadyState.GetInstance() );
								break;
							}
							default: 
							{
								_app.SetUI( this, new UICallbackEventArgs( UICallbackEventArgs.eType.tSetStatusMessage, reply.ErrorDescription ) );
								_app.SetUI( this, new UICallbackEventArgs( UICallbackEventArgs.eType.tShowPopupNotifier, new Notification( reply.ErrorDescription, Notification.eType.tError ) ) );
								_app.SetUI( this, new UICallbackEventArgs( UICallbackEventArgs.eType.tEnableControls ) );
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
				case UIEventArgs.eType.tRegister:
				{
					_app.SetUI( this, new UICallbackEventArgs( UICallbackEventArgs.eType.tSetStatusMessage, "Registering, please wait..." ) );
					// The request is built from whatever login and password Settings.User holds
					// now, which the UI must have filled in after Init cleared them.
					_message = new RegistrationReq( eOriginatorType.broadcaster, _app.Settings.User );
					// Registration uses a second timer argument of 10000 and authentication below
					// uses 5000; both start with 0.
					StartControlTimer( 0, 10 * 1000 );
					break;
				}
				case UIEventArgs.eType.tAuthenticate:
				{
					_app.SetUI( this, new UICallbackEventArgs( UICallbackEventArgs.eType.tSetStatusMessage, "Authenticating, please wait..." ) );
					_message = new AuthenticationReq( eOriginatorType.broadcaster, _app.Settings.User );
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

/*
 * A single shared instance of the authentication state. Init reports the state to the UI and
 * starts the base control timer, which sends the request immediately and then every 5 seconds.
 * HandleNetEvent lets ConnectedState handle each event first, then acts only on valid ping replies
 * and authentication responses that come from the presence server. UnInit clears the request and
 * stops the timer.
 */
using FenviVo.Events;
using FenviVo.Common;
using FenviVo.Generic;
using FenviVo.Net;
using System;

namespace FenviVo.Grabber
{
	/// <summary>
	/// Signs in with the credentials in Settings.User, sending the request again every 5 seconds
	/// until the server answers. Success leads to the ready state; a refusal leads back to
	/// registration, with the server's reason shown.
	/// </summary>
	internal class AuthenticationState : ConnectedState
	{
		public static AuthenticationState	GetInstance()
		{
			// The instance is created on the first call and reused on every later entry into this
			// state.
			if ( _this == null )
				_this = new AuthenticationState( GrabControl.eState.sAuthentication );
			return _this;
		}

		protected AuthenticationState( GrabControl.eState state ) : base( state )
		{}

		protected static AuthenticationState	_this = null;

		public override void	Init( GrabControl app )
		{
			Logger.WriteLog( "Entering " + ToString(), Logger.LogLevel.INFO ); 
			_app = app;
			_app.SetUI( this, new UICallbackEventArgs( UICallbackEventArgs.eType.tControlStateChanged, (byte)_state ) );
			_app.SetUI( this, new UICallbackEventArgs( UICallbackEventArgs.eType.tSetStatusMessage, "Authenticating, please wait..." ) );
			_message = new AuthenticationReq( eOriginatorType.broadcaster, _app.Settings.User );
			// A due time of 0 sends the first request at once on a thread-pool thread.
			StartControlTimer( 0, 5 * 1000 );
		}

		public override void	UnInit()
		{
			// The request is cleared before the timer stops, so a tick that reads _message after
			// this line sends nothing.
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
					// Invalid replies, and replies from any other originator, are ignored.
					if ( reply.IsValid && eOriginatorType.presence_server == reply.OriginatorType )
					{
						_app.HandlePingReply( reply );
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
								// The authenticated flag is set before the switch to the ready
								// state.
								_app.Settings.IsAuthenticated = true;
								_app.SetState( ReadyState.GetInstance() );
								break;
							}
							default:
							{
								// Every result other than rOk leads back to registration. The
								// server's description is then shown both as the status line and
								// as an error popup.
								_app.SetState( RegistrationState.GetInstance() );
								_app.SetUI( this, new UICallbackEventArgs( UICallbackEventArgs.eType.tSetStatusMessage, reply.ErrorDescription ) );
								_app.SetUI( this, new UICallbackEventArgs( UICallbackEventArgs.eType.tShowPopupNotifier, new Notification( reply.ErrorDescription, Notification.eType.tError ) ) );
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
				case UIEventArgs.eType.tSignOut:
				{
					// Signing out stays available while the request is still being resent.
					_app.SignOut();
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
			return "AuthenticationState";
		}
	}
}

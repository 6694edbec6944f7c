using FenviVo.Events;
using FenviVo.Common;
using FenviVo.Generic;
using FenviVo.Net;
using System;

namespace FenviVo.Grabber
{
	/// <summary>
	/// The state with no answer from the presence server. The pinger keeps knocking; the first
	/// ping reply tells the account status of the stored login: a valid account signs in with the
	/// stored credentials, an unknown one is asked to register, an expired or disabled one goes to
	/// its own state.
	/// </summary>
	internal class DisconnectedState : AppState
	{
		public static DisconnectedState	GetInstance()
		{
			if ( _this == null )
				_this = new DisconnectedState( GrabControl.eState.sDisconnected );
			return _this;
		}

		protected DisconnectedState( GrabControl.eState state ) : base( state )
		{}

		protected static DisconnectedState	_this = null;

		public override void	Init( GrabControl app )
		{
			Logger.WriteLog( "Entering " + ToString(), Logger.LogLevel.INFO ); 
			_app = app;
			_app.Settings.IsAuthenticated = false;
			_app.StopScheduledTasks();
			_app.SetUI( this, new UICallbackEventArgs( UICallbackEventArgs.eType.tControlStateChanged, (byte)_state ) );
			_app.SetUI( this, new UICallbackEventArgs( UICallbackEventArgs.eType.tSetStatusMessage, "Connecting to the server..." ) );
		}

		public override void	UnInit()
		{
			Logger.WriteLog( "Leaving " + ToString(), Logger.LogLevel.INFO ); 
		}

		public override void	HandleNetEvent( object sender, NetEventArgs e )
		{
			switch ( NetMessage.ExtractID( e.Data ) )
			{
				case NetMessage.ID_PING_REPLY:
				{
					PingReply reply = new PingReply( e.Data );
					if ( reply.IsValid && eOriginatorType.presence_server == reply.OriginatorType )
					{
						_app.HandlePingReply( reply );
						switch ( reply.UserAccountStatus )
						{
							case eUserAccountStatus.sValid:
							case eUserAccountStatus.sAboutToExpire:
							{
								_app.SetState( AuthenticationState.GetInstance() );
								break;
							}
							case eUserAccountStatus.sExpired:
							{
								_app.SetState( RechargeState.GetInstance() );
								break;
							}
							case eUserAccountStatus.sDisabled:
							{
								_app.SetState( DisabledState.GetInstance() );
								break;
							}
							default:
							{
								_app.SetState( RegistrationState.GetInstance() );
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
			return "DisconnectedState";
		}
	}
}

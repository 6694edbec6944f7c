/*
 * Grabber control state for an expired service. On entry it stops the scheduled tasks and tells
 * the UI about the new state. It also sets an expiry status message and shows a popup that links
 * to the recharge page for the current login. While in this state, valid ping replies from the
 * presence server are passed to the application. The account status in the reply then picks the
 * next state: registration, authentication or disabled. Any other status keeps the control here,
 * and sign-out is the only UI event it acts on.
 */
using FenviVo.Events;
using FenviVo.Common;
using FenviVo.Generic;
using FenviVo.Net;
using System;

namespace FenviVo.Grabber
{
	/// <summary>
	/// Summary description for RechargeState.
	/// </summary>
	internal class RechargeState : ConnectedState
	{
		/// <summary>
		/// Lazily creates the single instance on first call and returns that same object on every
		/// later call.
		/// </summary>
		public static RechargeState GetInstance()
		{
			if ( _this == null )
				_this = new RechargeState( GrabControl.eState.sRecharge );
			return _this;
		}
    
		protected RechargeState( GrabControl.eState state ) : base( state )
		{}
		
		protected static RechargeState _this = null;

		public override void	Init( GrabControl app )
		{
			Logger.WriteLog( "Entering " + ToString(), Logger.LogLevel.INFO ); 
			_app = app;

			_app.StopScheduledTasks();
			_app.SetUI( this, new UICallbackEventArgs( UICallbackEventArgs.eType.tControlStateChanged, (byte)_state ) );
			_app.SetUI( this, new UICallbackEventArgs( UICallbackEventArgs.eType.tSetStatusMessage, "Service is expired" ) );
			// The link is built as "<RechargeUrl>?login=<Login>". With RechargeUrl R and login L,
			// the popup opens R?login=L.
			_app.SetUI( this, new UICallbackEventArgs( UICallbackEventArgs.eType.tShowPopupNotifier, new Notification( new UrlLink( "Service is expired.\nClick here to recharge.", string.Format( "{0}?login={1}", _app.Settings.ClientSettings.RechargeUrl, _app.Settings.User.Login ) ) ) ) );
		}
    
		public override void	UnInit()
		{
			Logger.WriteLog( "Leaving " + ToString(), Logger.LogLevel.INFO ); 
		}
    
		public override void	HandleNetEvent( object sender, NetEventArgs e )
		{
			// The inherited connected-state handling runs first for every message, including those
			// this state's switch ignores.
			base.HandleNetEvent( sender, e );

			switch ( NetMessage.ExtractID( e.Data ) )
			{
				case NetMessage.ID_PING_REPLY:
				{
					PingReply reply = new PingReply( e.Data );
					// Replies that are invalid or come from any originator other than the presence
					// server are dropped without a state change.
					if ( reply.IsValid && eOriginatorType.presence_server == reply.OriginatorType )
					{
						// The application processes the reply before any state switch below
						// happens.
						_app.HandlePingReply( reply );
						switch ( reply.UserAccountStatus )
						{
							case eUserAccountStatus.sNotRegistered: 
							{
								_app.SetState( RegistrationState.GetInstance() );
								break;
							}
							case eUserAccountStatus.sValid: 
							case eUserAccountStatus.sAboutToExpire: 
							{
								_app.SetState( AuthenticationState.GetInstance() );
								break;
							}
							case eUserAccountStatus.sDisabled: 			
							{
								_app.SetState( DisabledState.GetInstance() );
								break;
							}
							// Any other status, such as an account that is still expired, leaves
							// the control in this state.
							default: 											
							{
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
			return "RechargeState";
		}
	}
}

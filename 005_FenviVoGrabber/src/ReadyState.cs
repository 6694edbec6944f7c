using FenviVo.Events;
using FenviVo.Common;
using FenviVo.Generic;
using FenviVo.Net;
using System;
using System.Collections;

namespace FenviVo.Grabber
{
	/// <summary>
	/// Signed in: the scheduler runs the grabbers, their status goes to the server, and every
	/// ping reply is checked for a change of the account status.
	/// </summary>
	internal class ReadyState : ConnectedState
	{
		public static ReadyState	GetInstance()
		{
			if ( _this == null )
				_this = new ReadyState( GrabControl.eState.sReady );
			return _this;
		}

		protected ReadyState( GrabControl.eState state ) : base( state )
		{}

		protected static ReadyState	_this = null;

		public override void	Init( GrabControl app )
		{
			Logger.WriteLog( "Entering " + ToString(), 8 ); 
			_app = app;
			_app.SetUI( this, new UICallbackEventArgs( UICallbackEventArgs.eType.tControlStateChanged, (byte)_state ) );
			_app.SetUI( this, new UICallbackEventArgs( UICallbackEventArgs.eType.tSetStatusMessage, "Signed in as " + _app.Settings.User.Login ) );
			_app.StartScheduledTasks();
			_app.DistributeGrabberStatus( new ArrayList( _app.Grabbers.Values ) );
		}

		/// <summary>
		/// Grabbers run only in this state: leaving it stops the scheduler and every grabber.
		/// </summary>
		public override void	UnInit()
		{
			_app.StopScheduledTasks();
			Logger.WriteLog( "Leaving " + ToString(), 8 ); 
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
						switch ( reply.UserAccountStatus )
						{
							case eUserAccountStatus.sNotRegistered:
							{
								_app.SetState( RegistrationState.GetInstance() );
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

		/// <summary>
		/// A grabber that starts or stops running is reported to the server as switched on or off.
		/// </summary>
		public override void	HandleInternalEvent( object sender, InternalEventArgs e )
		{
			Grabber grabber = sender as Grabber;
			if ( e.Type == InternalEventArgs.eType.tGrabberStateChanged && grabber != null )
			{
				switch ( grabber.State )
				{
					case eGrabberState.running:
					{
						_app.DistributeGrabberActivationReport( grabber, eMode.on, eActivationType.local );
						break;
					}
					case eGrabberState.idle:
					{
						_app.DistributeGrabberActivationReport( grabber, eMode.off, eActivationType.local );
						break;
					}
					default:
					{
						break;
					}
				}
			}
		}

		public override void	HandleErrorEvent( object sender, ErrorEventArgs e )
		{}

		public override string	ToString()
		{
			return "ReadyState";
		}
	}
}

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
			Logger.WriteLog( "Entering " + ToString(), Logger.LogLevel.INFO ); 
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
			Logger.WriteLog( "Leaving " + ToString(), Logger.LogLevel.INFO ); 
		}

		public override void	HandleNetEvent( object sender, NetEventArgs e )
		{
			base.HandleNetEvent( sender, e );
			HandleArchiveRequest( e );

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
				case NetMessage.ID_GRABBER_ACTIVATION_ALLOWED_RESP:
				{
					// The by-hand start of one grabber (SendGrabberActivationAllowedRequest), once the
					// server allows it and the service's simultaneous-broadcast limit is not reached;
					// its running state is reported as switched on.
					GrabberActivationAllowedResp resp = new GrabberActivationAllowedResp( e.Data );
					Grabber grabber = resp.IsValid ? (Grabber)_app.Grabbers[resp.Grabber.ToString().ToUpper()] : null;
					if ( grabber != null && resp.Allowed && _app.CanGrabberBeStarted( grabber ) )
					{
						grabber.Start( _app.Settings.DirectBroadcast, _app.Settings.MediaTransport, true );
					}
					else if ( grabber != null )
					{
						_app.SetUI( this, new UICallbackEventArgs( UICallbackEventArgs.eType.tShowPopupNotifier, new Notification( grabber.Profile.Alias + " can't be started now.", Notification.eType.tError ) ) );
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
			if ( e.Type == InternalEventArgs.eType.tMotionDetected && grabber != null )
			{
				_app.NetHandler.SendMessageToPresenceServer( new MotionDetectionNotification( eOriginatorType.broadcaster, grabber.Guid, grabber.LastFrame ) );
			}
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

		#region archive
		/// <summary>
		/// A viewer's archive requests: MobileCapturedFilesInfoReq gets one response for each
		/// grabber with the captures in its capture directory, MobileCapturedFilesInfoReq2 the one
		/// of the grabber it names; MobileArchivePlayerCmdReq goes to the SetMedia of the first
		/// grabber that plays a capture file, for the named capture of any grabber's directory.
		/// </summary>
		private void	HandleArchiveRequest( NetEventArgs e )
		{
			switch ( NetMessage.ExtractID( e.Data ) )
			{
				case NetMessage.ID_MOBILE_CAPTURED_FILES_INFO_REQ:
				{
					if ( new MobileCapturedFilesInfoReq( e.Data ).IsValid )
					{
						SendCapturedFilesInfo( Guid.Empty );
					}
					break;
				}
				case NetMessage.ID_MOBILE_CAPTURED_FILES_INFO_REQ2:
				{
					MobileCapturedFilesInfoReq2 req = new MobileCapturedFilesInfoReq2( e.Data );
					if ( req.IsValid )
					{
						SendCapturedFilesInfo( req.Guid );
					}
					break;
				}
				case NetMessage.ID_MOBILE_ARCHIVE_PLAYER_CMD_REQ:
				{
					MobileArchivePlayerCmdReq req = new MobileArchivePlayerCmdReq( e.Data );
					if ( !req.IsValid )
					{
						break;
					}
					string file = null;
					foreach ( Grabber grabber in _app.Grabbers.Values )
					{
						string path = System.IO.Path.Combine( grabber.Profile.CaptureDir, System.IO.Path.GetFileName( req.Name ) );
						if ( file == null && System.IO.File.Exists( path ) )
						{
							file = path;
						}
					}
					string error = file == null ? "No capture " + req.Name : "No archive player";
					foreach ( Grabber grabber in _app.Grabbers.Values )
					{
						if ( file != null && grabber.SetMedia( file, req.Command, req.Position ) )
						{
							error = "";
							break;
						}
					}
					_app.NetHandler.SendMessageToPresenceServer( new MobileArchivePlayerCmdResp( eOriginatorType.broadcaster, req.Name, req.Command, error ) );
					break;
				}
				default:
				{
					break;
				}
			}
		}

		private void	SendCapturedFilesInfo( Guid guid )
		{
			foreach ( Grabber g in _app.Grabbers.Values )
			{
				if ( guid.Equals( Guid.Empty ) || guid.Equals( g.Guid ) )
				{
					GrabberStatus status = new GrabberStatus( g.Profile.ID, _app.ExternalIP, System.Net.Dns.GetHostName(), g.Profile.Alias, g.Profile.Grabber, _app.Settings.MediaTransport, g.Profile.PublishingPoint, g.Profile.On.ToString(), g.Profile.Off.ToString(), g.Profile.AlwaysOn, g.State, g.Profile.Mode, g.Guid, g.Profile.SaveCapture, g.Profile.Public, eGrabberState.error == g.State ? g.LastErrorDescription : "", g.LastFrame, g.Profile.AudioOn, g.Profile.AudioDevice, g.Profile.MotionSettings );
					_app.NetHandler.SendMessageToPresenceServer( new MobileCapturedFilesInfoResp( eOriginatorType.broadcaster, status, CaptureFileWriter.GetCaptureInfos( g.Profile.CaptureDir ) ) );
				}
			}
		}
		#endregion archive

		public override string	ToString()
		{
			return "ReadyState";
		}
	}
}

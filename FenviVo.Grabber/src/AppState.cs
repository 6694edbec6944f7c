using FenviVo.Events;
using FenviVo.Common;
using FenviVo.Generic;
using FenviVo.Net;
using System;
using System.Threading;

namespace FenviVo.Grabber
{
	/// <summary>
	/// Base of the application states GrabControl runs through. Each state is a single shared
	/// instance (GetInstance) that GrabControl initialises on entry and uninitialises on leave.
	/// A state that waits for an answer keeps its request in _message and has the control timer
	/// send it to the presence server again every period until it is stopped.
	/// </summary>
	public abstract class AppState
	{
		protected GrabControl			_app		= null;
		protected GrabControl.eState	_state;
		protected NetMessage			_message	= null;

		private Timer					_controlTimer		= null;
		private object					_controlTimerLock	= new object();

		protected AppState( GrabControl.eState state )
		{
			_state = state;
		}

		public abstract void	Init( GrabControl app );
		public abstract void	UnInit();
		public abstract void	HandleNetEvent( object sender, NetEventArgs e );
		public abstract void	HandleUIEvent( object sender, UIEventArgs e );
		public abstract void	HandleInternalEvent( object sender, InternalEventArgs e );
		public abstract void	HandleErrorEvent( object sender, ErrorEventArgs e );

		public GrabControl.eState	State
		{
			get{ return _state; }
		}

		/// <summary>
		/// Sends _message after due milliseconds and then every period milliseconds; a timer
		/// already running is replaced.
		/// </summary>
		protected void	StartControlTimer( int due, int period )
		{
			lock ( _controlTimerLock )
			{
				StopControlTimer();
				_controlTimer = new Timer( new TimerCallback( OnControlTimer ), null, due, period );
			}
		}

		protected void	StopControlTimer()
		{
			lock ( _controlTimerLock )
			{
				if ( _controlTimer != null )
				{
					_controlTimer.Dispose();
					_controlTimer = null;
				}
			}
		}

		/// <summary>
		/// Runs on a thread-pool thread; a message cleared meanwhile is not sent.
		/// </summary>
		private void	OnControlTimer( object param )
		{
			NetMessage message = _message;
			if ( message != null && _app != null && _app.NetHandler != null )
			{
				_app.NetHandler.SendMessageToPresenceServer( message );
			}
		}
	}
}

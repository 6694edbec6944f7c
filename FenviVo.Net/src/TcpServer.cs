namespace FenviVo.Net
{
	using System;
	using System.Net;
	using System.Net.Sockets;
	using System.Threading;
	using System.Collections;
	using System.Timers;
	using FenviVo.Generic;
	using FenviVo.Threading;
	using FenviVo.Events;

	/// <summary>
	/// TCP server.
	/// </summary>
	public class TcpServer :
		ICommHandlerOwner
	{
		// ---------------------------------------------------------------------
		// events

		/// <summary>
		/// Occurs when a network event has been received.
		/// </summary>
		public event NetEventHandler NetEventHandler;

		/// <summary>
		/// Occurs when an error event has been received.
		/// </summary>
		public event ErrorEventHandler ErrorEventHandler;

		/// <summary>
		/// Occurs when an internal event has been received.
		/// </summary>
		public event InternalEventHandler InternalEventHandler;


		// ---------------------------------------------------------------------
		// member data

		/// <summary>
		/// The listener.
		/// </summary>
		protected TcpListenerEx _socket = null;

		/// <summary>
		/// The thread within which the listener runs.
		/// </summary>
		protected Thread _thrdListener = null;

		/// <summary>
		/// The queue for the listener.
		/// </summary>
		protected ThreadQueue _listenerThreadQueue = null;

		/// <summary>
		/// The list of connected clients.
		/// </summary>
		protected Hashtable _commHandlerList = null;
		
		/// <summary>
		/// The lock that syncs access to the comm handler list.
		/// </summary>
		protected object _commHandlerAccessLock = new object();

		/// <summary>
		/// The local port the listener is bound to.
		/// </summary>
		protected int _localPort = 10000;

		/// <summary>
		/// True if listening, false otherwise.
		/// </summary>
		protected bool _isActive = false;

		/// <summary>
		/// The thread within which the internal dispatcher runs.
		/// </summary>
		protected Thread _thrdDispatcher = null;

		/// <summary>
		/// The queue for the internal dispatcher.
		/// </summary>
		protected ThreadQueue _dispatcherThreadQueue = null;

		/// <summary>
		/// The outgoing time for the TCP comm handlers.
		/// </summary>
		protected TimeSpan _commHandlerTimeToLive = TimeSpan.MaxValue;

		/// <summary>
		/// Indicates if the error events should be forwarded to callbacks.
		/// </summary>
		protected bool _reportErrors = true;

		/// <summary>
		/// The maximum number of simultaneous connections allowed.
		/// </summary>
		protected int _maxConnections = 1024;

		/// <summary>
		/// Connection accept gate.
		/// </summary>
		protected ManualResetEvent _evConnectionAcceptAllowed = null;

		/// <summary>
		/// For idle client detection.
		/// </summary>
		protected System.Timers.Timer _tmrInactivityDetection = null;

	
		// ---------------------------------------------------------------------
		// constructor & initialization

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="localPort"></param>
		public TcpServer(int localPort)
		{
			// Ports outside 0..65535 fall back to 10000; 0 stays 0, which lets the OS pick a free
			// port when the listener starts.
			_localPort = (0 <= localPort && localPort <= 65535) ? localPort : 10000;				
			// The synchronized wrapper guards single Add/Remove/Count calls; enumerating Values
			// still needs the SyncRoot lock taken below.
			_commHandlerList = Hashtable.Synchronized(new Hashtable());
			// Created signalled, so the accept gate starts open.
			_evConnectionAcceptAllowed = new ManualResetEvent(true);
		}

		/// <summary>
		/// Inits/starts the listener.
		/// </summary>
		/// <returns></returns>
		public bool Init()
		{
			if(!_isActive)
			{
				_reportErrors = true;

				try
				{
					IPAddress[] addrList = Dns.GetHostByName(Dns.GetHostName()).AddressList;
			
					_socket = new TcpListenerEx(IPAddress.Parse("0.0.0.0"), _localPort);
					// internal receive buffer size
					_socket.Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, int.MaxValue);

					// look for idle clients once per time to live; without a limit none can be idle
					if(_commHandlerTimeToLive != TimeSpan.MaxValue)
					{
						_tmrInactivityDetection = new System.Timers.Timer(_commHandlerTimeToLive.TotalMilliseconds);
						_tmrInactivityDetection.Elapsed += new ElapsedEventHandler(OnInactivityDetectionTimerEvent);
						_tmrInactivityDetection.Start();
					}

					// start our internal dispatcher thread
					_thrdDispatcher = new Thread(new ThreadStart(DispatcherThreadProc));
					_dispatcherThreadQueue = new ThreadQueue(_thrdDispatcher);
					_thrdDispatcher.Start();

					_socket.Start();
					_thrdListener = new Thread(new ThreadStart(ListenerThreadProc));
					_listenerThreadQueue = new ThreadQueue(_thrdListener);
					_thrdListener.Start();

					// wait for our threads to start
					while(!_thrdDispatcher.IsAlive || !_thrdListener.IsAlive)
					{
						Thread.Sleep(1);
					}

					// Set only after both threads were started; any exception leaves the server
					// inactive and reports an INIT error through the dispatcher queue, once that exists.
					_isActive = true;
				}
				catch(Exception e)
				{
					Logger.WriteLog(e.Message, Logger.LogLevel.ALL);
					Logger.WriteLog(e.StackTrace, Logger.LogLevel.ALL);
					if(_dispatcherThreadQueue != null)
					{
						DispatchEvent(new ErrorEventArgs(ErrorEventArgs.eType.tcp_socket_error, e.Message));
					}
				}
			}

			return _isActive;
		}

		/// <summary>
		/// Stops the listener.
		/// </summary>
		/// <returns></returns>
		public bool UnInit()
		{
			bool result = false;
			// Cleared first so errors raised while tearing down are not reported to callbacks.
			_reportErrors = false;

			try
			{
				if(_tmrInactivityDetection != null)
				{
					// Stopped before the handlers are torn down so an idle sweep cannot run
					// against a list that is being cleared.
					_tmrInactivityDetection.Stop();
					_tmrInactivityDetection = null;
				}

				lock(_commHandlerList.SyncRoot)
				{
					foreach(CommHandler ch in _commHandlerList.Values)
					{
						// Detaching the owner before UnInit keeps a handler from calling
						// RemoveFromList while this loop enumerates the table under its lock.
						ch.Owner = null;
						ch.UnInit();
					}
					_commHandlerList.Clear();
				}
				
				if(_socket != null)
				{
					// Stopping the listener makes the blocking AcceptSocket call throw, and
					// nulling the field ends the listener loop, so the Join below can return.
					// The field is nulled first: woken while it still held the listener, the
					// loop would build a new listener and block in it again.
					TcpListenerEx socket = _socket;
					_socket = null;
					socket.Stop();
				}

				// stop the listener thread
				if(_thrdListener != null && _thrdListener.IsAlive)
				{
					// let the listener run its course and quit
					_listenerThreadQueue.Enqueue(new CommThreadMessage(ThreadMessage.TM_QUIT));
					// Join blocks until the listener thread leaves its loop, which depends on
					// _socket already being null.
					_thrdListener.Join();
					_thrdListener = null;
				}

				// stop the internal dispatcher thread
				if(_thrdDispatcher != null && _thrdDispatcher.IsAlive)
				{
					// let the dispatcher run its course and quit
					_dispatcherThreadQueue.Enqueue(new DispatcherThreadMessage(ThreadMessage.TM_QUIT));
					// The dispatcher is stopped last so events queued during shutdown can still be
					// delivered first.
					_thrdDispatcher.Join();
					_thrdDispatcher = null;
				}

				result = true;
			}
			catch(Exception e)
			{
				Logger.WriteLog(e.Message, Logger.LogLevel.ALL);
				Logger.WriteLog(e.StackTrace, Logger.LogLevel.ALL);
			}

			// Reset even on failure so Init can be called again afterwards.
			_isActive = false;
			
			return result;
		}

		/// <summary>
		/// The timer event handler for detecting and cleaning up idle clients.
		/// </summary>
		/// <param name="source"></param>
		/// <param name="e"></param>
		protected void OnInactivityDetectionTimerEvent(Object source, ElapsedEventArgs e)
		{
			// Idle handlers are collected under the lock and torn down outside it, because UnInit
			// and RemoveFromList must not run while the table is being enumerated.
			ArrayList idleList = new ArrayList();

			// retrieve comm handlers which haven't seen any activity for a while
			lock(_commHandlerList.SyncRoot)
			{				
				foreach(CommHandler ch in _commHandlerList.Values)
				{
					// With the default TimeSpan.MaxValue this comparison is never true, so nothing
					// counts as idle unless a lifetime is set.
					if(_commHandlerTimeToLive < (DateTime.Now.Subtract(ch.LastSendReceiveOccuredAt)))
					{
						idleList.Add(ch);
					}
				}				
			}

			Logger.WriteLog(String.Format("{0}: found {1} zombies", this, idleList.Count), Logger.LogLevel.HIGH);
			
			// destroy idle comm handlers and remove from active list
			foreach(CommHandler ch in idleList)
			{
				Logger.WriteLog(String.Format("{0}: removing zombie: {1}", this, ch.RemoteEP), Logger.LogLevel.HIGH);

				// Owner is cleared first so the handler does not remove itself as well; removal
				// happens exactly once, through RemoveFromList.
				ch.Owner = null;
				ch.UnInit();
				RemoveFromList(ch);

				Logger.WriteLog(String.Format("{0}: removed zombie", this), Logger.LogLevel.HIGH);
			}
		}


		// ---------------------------------------------------------------------
		// events

		/// <summary>
		/// Dispatches an error event to all registered listeners.
		/// </summary>
		/// <param name="e"></param>
		protected void DispatchEvent(ErrorEventArgs e)
		{
			// Events are queued rather than raised directly so callbacks run on the dispatcher
			// thread instead of the listener or timer thread.
			_dispatcherThreadQueue.Enqueue(new DispatcherThreadMessage(DispatcherThreadMessage.TM_DISPATCH_ERROR_EVENT, e));
		}

		/// <summary>
		/// Dispatches an internal event to all registered listeners.
		/// </summary>
		/// <param name="e"></param>
		protected void DispatchEvent(InternalEventArgs e)
		{
			_dispatcherThreadQueue.Enqueue(new DispatcherThreadMessage(DispatcherThreadMessage.TM_DISPATCH_INTERNAL_EVENT, e));
		}


		// ---------------------------------------------------------------------
		// helpers

		/// <summary>
		/// Removes a comm handler from the internal list.
		/// </summary>
		/// <param name="commHandler"></param>
		public void RemoveFromList(CommHandler commHandler)
		{
			if(commHandler != null)
			{
				Logger.WriteLog(String.Format("{0}removing ({1}), {2}/{3} connections", ToString(), commHandler, _commHandlerList.Count, _maxConnections), Logger.LogLevel.HIGH);

				// The endpoint is captured before removal so the disconnect event still carries
				// the client address.
				EndPoint client = commHandler.RemoteEP;

				// The key is the value from IP2Hash that was stored on the handler when it was
				// added.
				_commHandlerList.Remove(commHandler.Hash);

				commHandler = null;

                DispatchEvent(new InternalEventArgs(InternalEventArgs.eType.tClientHandlerRemoved, client));
				
				Logger.WriteLog(String.Format("{0}removed ({1}), {2}/{3} connections", ToString(), client, _commHandlerList.Count, _maxConnections), Logger.LogLevel.HIGH);
			}
		}

		/// <summary>
		/// Forwards error events to all callbacks.
		/// </summary>
		/// <param name="e"></param>
		private void NotifyEventListeners(ErrorEventArgs e)
		{
			Logger.WriteLog(ToString() + "received: " + e.ToString(), Logger.LogLevel.ALL);

            if(ErrorEventHandler != null)
			{
                ErrorEventHandler(this, e);
			}
		}

		/// <summary>
		/// Forwards internal events to all callbacks.
		/// </summary>
		/// <param name="e"></param>
		private void NotifyEventListeners(InternalEventArgs e)
		{
			Logger.WriteLog(ToString()+ "received: " + e.ToString(), Logger.LogLevel.LOW);

			if(InternalEventHandler != null)
			{
				InternalEventHandler(this, e);
			}
		}


		// ---------------------------------------------------------------------
		// thread handlers

		/// <summary>
		/// Listens for incoming connections and creates connection instances on demand.
		/// </summary>
		protected void ListenerThreadProc()
		{
			Logger.WriteLog(ToString() + "started", Logger.LogLevel.HIGH);

			while(_socket != null)
			{
				try
				{
					while(_socket != null)
					{
						try
						{
							// let us know we are running...
							Logger.WriteLog(ToString() + "listening...", Logger.LogLevel.HIGH);

							// check for incoming connection requests...
							TcpClientEx client = new TcpClientEx(_socket.AcceptSocket());

							// The limit is checked after the connection is accepted, so rejected
							// clients connect and are closed at once rather than being refused.
							if(_maxConnections <= _commHandlerList.Count)
							{							
								try
								{
									Logger.WriteLog(String.Format("{0}rejected connection, {1}/{2} connections", ToString(), _commHandlerList.Count, _maxConnections), Logger.LogLevel.HIGH);
									client.Close();
								}
								catch(Exception)
								{
								}

								continue;
							}


							// we got a new guy...

							try
							{
								// let's do the handshake and create the comm handler...
								TcpCommHandler ch = new TcpCommHandler(client);
								// Handler events are wired straight to this server's subscribers,
								// so data and errors from clients bypass the server dispatcher and
								// are raised on the handler's own threads.
								ch.ErrorEventHandler += ErrorEventHandler; // our event
								ch.NetEventHandler += NetEventHandler; // our event
								// Each handler gets the time-to-live that is current at accept
								// time; changing the property later does not affect clients
								// already connected.
								ch.TimeToLive = _commHandlerTimeToLive;

								if(ch.Init())
								{
									Logger.WriteLog(ToString() + "accepted connection from " + ((IPEndPoint)client.Socket.RemoteEndPoint).ToString(), Logger.LogLevel.HIGH);

									ch.Owner = this;

									// add to our list
									ch.Hash = IP2Hash(ch.RemoteEP);
									_commHandlerList.Add(ch.Hash, ch);
									DispatchEvent(new InternalEventArgs(InternalEventArgs.eType.tClientHandlerAdded, ch.RemoteEP));
									Logger.WriteLog(String.Format("{0}{1}/{2} connections", ToString(), _commHandlerList.Count, _maxConnections), Logger.LogLevel.HIGH);
								}
								else
								{
									Logger.WriteLog(ToString() + "failed to initialize TcpCommHandler for " + ((IPEndPoint)client.Socket.RemoteEndPoint).ToString(), Logger.LogLevel.ALL);
								}
							}
							catch(Exception e)
							{
								Logger.WriteLog(ToString() + e.Message, Logger.LogLevel.ALL);
								Logger.WriteLog(e.StackTrace, Logger.LogLevel.ALL);
							}
						}
						catch(Exception e)
						{
							Logger.WriteLog(ToString() + e.Message, Logger.LogLevel.ALL);
							Logger.WriteLog(e.StackTrace, Logger.LogLevel.ALL);
							if(_reportErrors == true)
							{
								DispatchEvent(new ErrorEventArgs(ErrorEventArgs.eType.tcp_socket_error, e.Message));
							}

							// After a non-fatal accept failure the listener is rebuilt on the same
							// port; a null _socket means UnInit is running, so the loop ends
							// instead.
							if(_socket != null)
							{
								// recreate accept socket
								try
								{
									_socket.Stop();
								}
								catch(Exception)
								{
								}
							
								_socket = new TcpListenerEx(IPAddress.Parse("0.0.0.0"), _localPort);
								_socket.Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, int.MaxValue);
								// The rebuilt listener also sets the send buffer, unlike the one
								// created in Init.
								_socket.Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, int.MaxValue);
								_socket.Start();
							}
							else
							{
								_isActive = false;
							}					
						}
					}
				}
				catch(Exception e)
				{
					Logger.WriteLog(ToString() + e.Message, Logger.LogLevel.ALL);
					Logger.WriteLog(e.StackTrace, Logger.LogLevel.ALL);

					if(_reportErrors == true)
					{
						DispatchEvent(new ErrorEventArgs(ErrorEventArgs.eType.tcp_socket_error, e.Message));
					}
					
					_isActive = false;
				}
			}

			Logger.WriteLog(ToString() + "listener stopped", Logger.LogLevel.HIGH);
		}

		/// <summary>
		/// Waits for incoming events from other threads and forwards the events to all callbacks.
		/// </summary>
		private void DispatcherThreadProc()
		{
			ThreadMessage msg = null;

			// Dequeue returning false ends the loop; the QUIT message sent by UnInit is expected
			// to cause that.
			while(_dispatcherThreadQueue.Dequeue(out msg))
			{
				switch(msg.ID)
				{
					case DispatcherThreadMessage.TM_DISPATCH_ERROR_EVENT:
					{
						NotifyEventListeners((ErrorEventArgs)((DispatcherThreadMessage)msg).Event);
						break;
					}

					case DispatcherThreadMessage.TM_DISPATCH_INTERNAL_EVENT:
					{
						NotifyEventListeners((InternalEventArgs)((DispatcherThreadMessage)msg).Event);
						break;
					}
				}
			}

			Logger.WriteLog(ToString() + "internal dispatcher stopped", Logger.LogLevel.HIGH);
		}


		// ---------------------------------------------------------------------
		// properties

		/// <summary>
		/// Gets the local endpoint of the TCP listener.
		/// </summary>
		public IPEndPoint LocalEndPoint 
		{
			get { return (_socket != null ? (IPEndPoint)_socket.LocalEndpoint : null); }
		}

		/// <summary>
		/// Gets/sets the inactivity timeout for a TCP client.<br> 
		/// A client is deemed inactive and is destroyed when nothing is received or sent for at least this ammount of time.
		/// </summary>
		public TimeSpan CommHandlerTimeToLive 
		{
			get{ return(_commHandlerTimeToLive); }
			set{ _commHandlerTimeToLive = value; }
		}

		/// <summary>
		/// Gets/sets the maximum number of connections allowed.
		/// </summary>
		public int MaxConnections
		{
			get { return _maxConnections; }
			// Zero and negative values are ignored and the previous limit is kept.
			set { if(0 < value) _maxConnections = value; }
		}

		/// <summary>
		/// Gets the current number of connected clients.
		/// </summary>
		public int ConnectedClients
		{
			get { return _commHandlerList.Count; }
		}


		// ---------------------------------------------------------------------
		// public methods

		/// <summary>
		/// Returns the comm handler belonging to a client with given endpoint.<br>
		/// Returns null if such a comm handler does not exist.
		/// </summary>
		/// <param name="ep"></param>
		/// <returns></returns>
        public CommHandler GetCommHandler(IPEndPoint ep)
		{
			CommHandler result = null;

			if(ep != null)
			{
				try
				{
					// An unknown key gives null from the Hashtable indexer rather than an
					// exception.
					result = (CommHandler) _commHandlerList[IP2Hash(ep)];
				}
				catch(Exception e)
				{
					Logger.WriteLog(e.Message, Logger.LogLevel.ALL);
					Logger.WriteLog(e.StackTrace, Logger.LogLevel.ALL);
				}
			}

			return result;
		}


		// ---------------------------------------------------------------------
		// misc

		/// <summary>
		/// Gets a string representation of the TCP server instance.
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return "<TCP server on port " + _localPort.ToString() + "> ";
		}

		/// <summary>
		/// Converts an endpoint address to a hash code.
		/// </summary>
		/// <param name="ep"></param>
		/// <returns></returns>
		public static Int64 IP2Hash(IPEndPoint ep)
		{
			Int64 result = BitConverter.ToInt32(ep.Address.GetAddressBytes(), 0);
			result <<= 32;
			// The port is added rather than OR-ed; because a port is 0..65535 it never carries
			// into the address bits.
			result += ep.Port;
			return result;
		}
	}
}

namespace FenviVo.Net
{
    using System;
	using System.Net;
	using System.Net.Sockets;
	using System.Threading;
	using FenviVo.Threading;
	using FenviVo.Generic;
	using FenviVo.Events;

	/// <summary>
	/// UDP communication handler. Provides for (secure) sending and receiving of data and events using the UDP protocol.
	/// </summary>
	public class UdpCommHandler : CommHandler
	{
		// ---------------------------------------------------------------------
		// member data

		/// <summary>
		/// The UDP client handle associated with this UdpCommHandler instance.
		/// </summary>
		private UdpClientEx _socket = null;
		/// <summary>
		/// The thread within which our internal dispatcher runs.
		/// </summary>
		private Thread _thrdDispatcher = null;
		/// <summary>
		/// The queue for the internal dispatcher thread.
		/// </summary>
		private ThreadQueue _dispatcherThreadQueue = null;


		// ---------------------------------------------------------------------
		// constructor

		public UdpCommHandler(ushort localPort) : base(localPort)
		{}
		/// <summary>
		/// The handler receives on localPort and sends by default to remoteEP.
		/// </summary>
		public UdpCommHandler(ushort localPort, IPEndPoint remoteEP) : base(localPort, remoteEP)
		{}
		public UdpCommHandler(IPEndPoint remoteEP) : base(remoteEP)
		{}


		// ---------------------------------------------------------------------
		// thread handlers

		private void DispatcherThreadProc()
		{
			ThreadMessage msg = null;
			
			while(_dispatcherThreadQueue.Dequeue(out msg))
			{
				switch(msg.ID)
				{
					case DispatcherThreadMessage.TM_DISPATCH_NET_EVENT:
					{
						NotifyNetEventListeners((NetEventArgs)((DispatcherThreadMessage)msg).Event);
						break;
					}

					case DispatcherThreadMessage.TM_DISPATCH_ERROR_EVENT:
					{
						NotifyErrorEventListeners((ErrorEventArgs)((DispatcherThreadMessage)msg).Event);
						break;
					}
				}
			}
		}

		/// <summary>
		/// Receives incoming data.
		/// </summary>
		protected override void ReceiverThreadProc()
		{
			Logger.WriteLog(ToString() + "started...", Logger.LogLevel.HIGH);

			_isActive = true;

			while(_socket != null)
			{
				try
				{
					// do receive 
					// this thread will block until data is received...
							
					while(_socket != null)
					{
						IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
						// Receive blocks; closing the socket from UnInit makes it throw, which is
						// how this thread is unblocked.
						byte[] bytes = _socket.Receive(ref sender);

						// Zero-length datagrams pass this check and are dispatched as empty
						// payloads.
						if(bytes != null && bytes.Length >= 0)
						{
							// yummy, we got some data...
							byte[] buff = new byte[bytes.Length];
							Util.CopyArray(bytes, 0, buff, 0, bytes.Length);

							// Queued for the dispatcher so listeners never run on the receiving
							// thread.
							DispatchEvent(new NetEventArgs(buff, sender));

							_lastSendReceiveOccuredAt = DateTime.Now;
						}
					}			
				}
				catch(Exception e)
				{
					Logger.WriteLog(ToString() + e.Message, Logger.LogLevel.ALL);
					Logger.WriteLog(ToString() + e.StackTrace, Logger.LogLevel.ALL);
					// UnInit clears _isActive before closing the socket, so the exception that
					// closing causes is not reported as an error.
					if(_reportErrors == true && _isActive == true)
					{
						DispatchEvent(new ErrorEventArgs(ErrorEventArgs.eType.udp_socket_error, e.Message));
					}
							
					Logger.WriteLog(ToString() + "active: " + _isActive, Logger.LogLevel.LOW);

					// wee...a must if we continue to use connected udp sockets otherwise we don't receive anymore...
					// UnInit closes and nulls the socket under the same lock, so a socket it has
					// already let go of is not recreated.
					lock(this)
					{
						if(_isActive == true && _socket != null)
						{
							Logger.WriteLog(ToString() + "recreating socket...", Logger.LogLevel.LOW);
					
							try
							{
								if(_socket != null)
								{
									_socket.Close();
								}
							}
							catch(Exception)
							{
							}
					
							// Port 0 asks for an OS-assigned port, so the recreated socket may be
							// bound to a different port than before.
							_socket = (_localPort == 0) ? new UdpClientEx() : new UdpClientEx(_localPort);
							
							Logger.WriteLog(ToString() + "socket recreated", Logger.LogLevel.LOW);
						}
					}
				}
			}

			_isActive = false;
		}

		
		// ---------------------------------------------------------------------
		// public methods

		/// <summary>
		/// Creates the UDP socket on the local port and starts the receiver, sender and dispatcher threads.
		/// </summary>		
		public override bool Init()
		{
			bool result = false;
			_reportErrors = true;

			try
			{
				// _localPort 0 uses the parameterless constructor, which leaves binding to the OS.
				_socket = (_localPort == 0) ? new UdpClientEx() : new UdpClientEx(_localPort);

				result = StartThreads();				
			}
			catch(Exception e)
			{
				Logger.WriteLog(ToString() + e.Message, Logger.LogLevel.ALL);
				Logger.WriteLog(ToString() + e.StackTrace, Logger.LogLevel.ALL);

				if(_socket != null)
				{
					try
					{
						// On failure the socket is closed and nulled so a later Init starts again
						// from scratch.
						_socket.Close();
						_socket = null;
					}
					catch(Exception)
					{
						_socket = null;
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Shuts down the comm handler instance. Closes the socket and stops its threads.
		/// </summary>
		/// <returns></returns>
		public override bool UnInit()
		{
			bool result = false;
			_reportErrors = false;
			
			// Cleared before the socket is closed so the receiver treats the resulting exception
			// as shutdown and does not recreate the socket.
			_isActive = false;

			Logger.WriteLog(ToString() + "uninitializing...", Logger.LogLevel.HIGH);

			try
			{	
				lock(this)
				{
					if(_socket != null)
					{
						_socket.Close();
						_socket = null;
					}
				}

				// The socket is closed first so the blocked receiver wakes up before the base
				// class waits for the threads.
				result = StopThreads();
			}
			catch(Exception e)
			{
				Logger.WriteLog(ToString() + e.Message, Logger.LogLevel.ALL);
				Logger.WriteLog(ToString() + e.StackTrace, Logger.LogLevel.ALL);
			}

			return result;
		}

		/// <summary>
		/// Sends data over the underlying UDP socket using the remote endpoint specified in the constructor.
		/// </summary>
		/// <param name="msg"></param>
		/// <returns></returns>
		public override bool Send(byte[] msg)
		{
			// A handler built with only a local port has no remote endpoint, so Send logs and
			// returns false.
			return SendTo(msg, _remoteEP);
		}

		/// <summary>
		/// Sends data over the underlying UDP socket using the supplied remote endpoint.
		/// </summary>
		/// <param name="msg"></param>
		/// <param name="remoteEP"></param>
		/// <returns></returns>
        public override bool SendTo(byte[] msg, IPEndPoint remoteEP)
        {
			bool result = false;

			if(remoteEP != null)
			{
				try
				{
					// Sends are serialised on this instance so concurrent callers do not
					// interleave on the socket.
					lock(this)
					{						
						// A send counts as successful only when every byte was accepted.
						result = (msg.Length == _socket.Send(msg, msg.Length, remoteEP));
					}

					// Successful sends also reset the idle clock used for inactivity detection.
					_lastSendReceiveOccuredAt = DateTime.Now;
				}
				catch(Exception e)
				{
					if(_reportErrors == true)
					{
						Logger.WriteLog(ToString() + e.Message, Logger.LogLevel.ALL);
						Logger.WriteLog(ToString() + e.StackTrace, Logger.LogLevel.ALL);
						// Send errors are raised on the caller's thread, not through the
						// dispatcher queue.
						NotifyErrorEventListeners(new ErrorEventArgs(ErrorEventArgs.eType.udp_socket_error, e.Message));
					}
				}
			}
			else
			{
				Logger.WriteLog(ToString() + "UdpCommHandler.SendTo: invalid remote endpoint.");
			}

			return result;
		}


		// ---------------------------------------------------------------------
		// public miscellaneous methods

		public override string ToString()
		{ 
			return String.Format("<UDP client (local port {0}) for {1}> ", _localPort, (_remoteEP != null ? _remoteEP.ToString() : "any destination"));
		}

		/// <summary>
		/// Adds UdpCommHandler to a multicast group.
		/// </summary>
		/// <returns></returns>
		public override bool JoinMulticastGroup(IPAddress multicastAddr)
		{
			bool result = false;

			try
			{
				// Failures are logged and reported as false; no error event is raised.
				_socket.JoinMulticastGroup(multicastAddr);
				result = true;
			}
			catch(Exception e)
			{
				Logger.WriteLog(ToString() + e.Message, Logger.LogLevel.ALL);
				Logger.WriteLog(ToString() + e.StackTrace, Logger.LogLevel.ALL);
			}

			return result;
		}

		public override bool JoinMulticastGroup(int ifindex, IPAddress multicastAddr)
		{
			bool result = false;

			try
			{
				_socket.JoinMulticastGroup(ifindex, multicastAddr);
				result = true;
			}
			catch(Exception e)
			{
				Logger.WriteLog(ToString() + e.Message, Logger.LogLevel.ALL);
				Logger.WriteLog(ToString() + e.StackTrace, Logger.LogLevel.ALL);
			}

			return result;
		}

		public override bool JoinMulticastGroup(IPAddress multicastAddr, int timeToLive)
		{
			bool result = false;

			try
			{
				_socket.JoinMulticastGroup(multicastAddr, timeToLive);
				result = true;
			}
			catch(Exception e)
			{
				Logger.WriteLog(ToString() + e.Message, Logger.LogLevel.ALL);
				Logger.WriteLog(ToString() + e.StackTrace, Logger.LogLevel.ALL);
			}

			return result;
		}

		public override void DropMulticastGroup(IPAddress multicastAddr)
		{
			try
			{
				_socket.DropMulticastGroup(multicastAddr);
			}
			catch(Exception e)
			{
				Logger.WriteLog(ToString() + e.Message, Logger.LogLevel.ALL);
				Logger.WriteLog(ToString() + e.StackTrace, Logger.LogLevel.ALL);
			}
		}

		public override void DropMulticastGroup(IPAddress multicastAddr, int ifindex)
		{
			try
			{
				_socket.DropMulticastGroup(multicastAddr, ifindex);
			}
			catch(Exception e)
			{
				Logger.WriteLog(ToString() + e.Message, Logger.LogLevel.ALL);
				Logger.WriteLog(ToString() + e.StackTrace, Logger.LogLevel.ALL);
			}
		}


		// ---------------------------------------------------------------------
		// thread helpers

		protected override bool StartThreads()
		{
			bool result = false;

			// start our private internal dispatcher
			_thrdDispatcher = new Thread(new ThreadStart(DispatcherThreadProc));
			_dispatcherThreadQueue = new ThreadQueue(_thrdDispatcher);
			// The dispatcher starts before the base threads so the receiver always has a queue to
			// post to.
			_thrdDispatcher.Start();

			result = base.StartThreads();

			Logger.WriteLog(ToString() + " Comm threads started.", Logger.LogLevel.LOW);

			return result;
		}

		protected override bool StopThreads()
		{
			// The base threads stop first so nothing more is queued after the dispatcher's QUIT.
			bool result = base.StopThreads();
			
			// stop our private internal dispatcher
			if(_thrdDispatcher != null && _thrdDispatcher.IsAlive)
			{
				// let the dispatcher run its course and quit
				_dispatcherThreadQueue.Enqueue(new DispatcherThreadMessage(ThreadMessage.TM_QUIT));
				_thrdDispatcher.Join();
				_thrdDispatcher = null;
			}

			Logger.WriteLog(ToString() + " Comm threads stopped.", Logger.LogLevel.LOW);

			return result;
		}


		// ---------------------------------------------------------------------
		// events

		/// <summary>
		/// Dispatches a network event to the internal dispatcher thread via the internal dispatcher's queue.
		/// </summary>
		/// <param name="e"></param>
		protected override void DispatchEvent(NetEventArgs e)
		{
			_dispatcherThreadQueue.Enqueue(new DispatcherThreadMessage(DispatcherThreadMessage.TM_DISPATCH_NET_EVENT, e));
		}

		/// <summary>
		/// Dispatches an error event to the internal dispatcher thread via the internal dispatcher's queue.
		/// </summary>
		/// <param name="e"></param>
		protected override void DispatchEvent(ErrorEventArgs e)
		{
			_dispatcherThreadQueue.Enqueue(new DispatcherThreadMessage(DispatcherThreadMessage.TM_DISPATCH_ERROR_EVENT, e));
		}
	}
}

/*
 * Runs one TCP connection, either connected by Init or adopted from an already accepted socket.
 * Init sets the timeouts, marks the handler active and starts the base receiver thread, which
 * waits with Select, reads up to 4096 bytes at a time and feeds a MessageAccumulator. The
 * accumulator rebuilds the messages framed with a 4-byte length prefix and raises its event, which
 * OnNetEvent forwards to DispatchEvent on the receiver thread; Send writes the same framing. When
 * the receive loop ends, the thread closes the socket, clears _isActive and asks the owner to drop
 * the handler, while UnInit closes the socket from outside.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using FenviVo.Events;
using FenviVo.Generic;
using FenviVo.Threading;

namespace FenviVo.Net
{
    /// <summary>
    /// TCP communication handler.     
    ///</summary>
    public class TcpCommHandler : CommHandler	
    {
        /// <summary>
        /// Null until Init connects or the server constructor adopts a socket; the receiver thread
        /// and UnInit set it back to null after closing it.
        /// </summary>
        private TcpClientEx				_socket				= null;

		private MessageAccumulator			_messageAccumulator	= null;


		/// <summary>
		/// Constructor for a client socket.
		/// </summary>
		/// <param name="localPort">Local port used for communication.</param>
		/// <param name="remoteEP">Remote endpoint.</param>
		public TcpCommHandler( ushort localPort, IPEndPoint remoteEP ) : base( localPort, remoteEP )
		{
			// Every message rebuilt from the stream is tagged with this endpoint and comes back
			// through OnNetEvent.
			_messageAccumulator = new MessageAccumulator( remoteEP );
			_messageAccumulator.NetEventHandler	+= new NetEventHandler( OnNetEvent ); 		
		}
		
		/// <summary>
		/// Constructor for a client socket.
		/// </summary>
		/// <param name="remoteEP">Remote endpoint.</param>
		public TcpCommHandler( IPEndPoint remoteEP ) : base( remoteEP )
		{
			_messageAccumulator = new MessageAccumulator( remoteEP );
			_messageAccumulator.NetEventHandler	+= new NetEventHandler( OnNetEvent ); 		
		}

        /// <summary>
        /// Constructor for a server socket.
        /// </summary>
        /// <param name="tcpSocketEx">TCP Socket already in connected mode.</param>
        public TcpCommHandler( TcpClientEx tcpSocketEx ) : base( (ushort)((IPEndPoint)tcpSocketEx.Socket.LocalEndPoint).Port, (IPEndPoint)tcpSocketEx.Socket.RemoteEndPoint )
        {
			// This socket is already connected, so Init skips creating and connecting one and only
			// sets the timeouts and starts the receiver.
			_socket				= tcpSocketEx;
			_messageAccumulator = new MessageAccumulator( (IPEndPoint)tcpSocketEx.Socket.RemoteEndPoint );
			_messageAccumulator.NetEventHandler	+= new NetEventHandler( OnNetEvent ); 		        
        }


        /// <summary>
        /// Called from inside Append on the receiver thread, so a listener that blocks holds up
        /// every further read on this connection.
        /// </summary>
        private void OnNetEvent( object sender, NetEventArgs e )
        {
            DispatchEvent( e );
        }

		/// <summary>
		/// Receiver thread procedure.
		/// </summary>
		protected override void ReceiverThreadProc()
		{
			Logger.WriteLog( this.ToString() + "started", Logger.LogLevel.HIGH );

			_messageAccumulator.Reset();

			try
			{				
				while (true)
				{											
					int totalBytesRead = 0;
					byte[] buffer = new byte[4096];

					ArrayList readList = new ArrayList();
					readList.Add( _socket.Socket );
					ArrayList errorList = new ArrayList();
					errorList.Add( _socket.Socket );
					// Waits with no time limit (-1) until the socket is readable or in error;
					// Select removes every socket that is not ready from each list, so one entry
					// left in errorList means the socket failed.
					Socket.Select(readList, null, errorList, -1);

					// Socket in error state.
					if (errorList.Count == 1)
					{
						_messageAccumulator.Reset();
						break;
					}
					
					// One read may hold part of a message or several messages; the accumulator
					// keeps the framing across reads.
					totalBytesRead = _socket.GetStream().Read(buffer, 0, buffer.Length);
					
					// Zero bytes means the peer closed its side, and any partly received message
					// is discarded.
					if (totalBytesRead == 0)
					{
					    _messageAccumulator.Reset();
						break;
					}
					_messageAccumulator.Append( buffer, 0, totalBytesRead );
					// Reads count as activity too, so the server's idle sweep spares a client that sends.
					_lastSendReceiveOccuredAt = DateTime.Now;
				}					
			}
			catch (Exception e)
			{
				// Any exception, including the ProtocolViolationException that Append throws for a
				// negative length prefix, ends the connection the same way as a close.
				_messageAccumulator.Reset();

				if( _reportErrors )
				{
					Logger.WriteLog( this.ToString() + e.Message, Logger.LogLevel.ERROR );
					Logger.WriteLog( this.ToString() + e.StackTrace, Logger.LogLevel.ERROR );
				}
			}

			// Cleared before the owner is told, so IsActive already reads false when
			// RemoveFromList runs.
			_isActive = false;

			// Close stream.
			try
			{
				if( _socket != null ) _socket.GetStream().Close();							
			}
			catch (Exception e)
			{
				Logger.WriteLog( this.ToString() + e.Message, Logger.LogLevel.ERROR );
				Logger.WriteLog( this.ToString() + e.StackTrace, Logger.LogLevel.ERROR );
			}

			// Close TCP connection.
			try
			{
				if( _socket != null ) _socket.Close();				
			}
			catch (Exception e)
			{
				Logger.WriteLog( this.ToString() + e.Message, Logger.LogLevel.ERROR );
				Logger.WriteLog( this.ToString() + e.StackTrace, Logger.LogLevel.ERROR );
			}

			// Reached however the loop ended, so the owner drops this handler after a clean close,
			// a socket error or an exception.
			if( _owner != null ) _owner.RemoveFromList( this );

			_socket = null;

			Logger.WriteLog( this.ToString() + "terminated", Logger.LogLevel.HIGH );

			GC.Collect();			
		}    

        /// <summary>
        /// Initialize communication link.
        /// </summary>
        /// <returns>False if the initialization didn't succeed.</returns>
        public override bool Init()
        {
            bool success = false;

			_reportErrors = true;
			
			// open TCP connection
            try
            {				
				if( _socket == null )
				{
					// With local port 0 the system picks the port; otherwise the client binds to
					// the first address resolved for this host's name with the given port.
					_socket = _localPort == 0 ? new TcpClientEx() : new TcpClientEx( 
						new IPEndPoint(
						Dns.GetHostByName( Dns.GetHostName() ).AddressList[ 0 ],
						_localPort ) );
					// Linger off with zero seconds lets Close return at once instead of waiting
					// for unsent data.
					_socket.Socket.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.Linger, new LingerOption(false,0 ) ); 
					_socket.Socket.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1 );
					_socket.Connect( _remoteEP );
				}		

				// The receive timeout is set only once TimeToLive has been changed from MaxValue,
				// whose milliseconds would not fit in an int; a TimeToLive of 30 seconds gives
				// 30000.
				if( _timeToLive != TimeSpan.MaxValue ) _socket.ReceiveTimeout = (int)_timeToLive.TotalMilliseconds;
				// A write blocked for more than 5 seconds fails, which Send reports as false and
				// marks the handler inactive.
				_socket.SendTimeout = 5000;

				// Get local port
				_localPort    = (ushort)((IPEndPoint)_socket.Socket.LocalEndPoint).Port;	

				// Set before the receiver starts: a connection that ends at once clears it there.
				_isActive     = true;

				// The base StartThreads returns true as soon as the receiver thread has been
				// started.
				success       = this.StartThreads();
            }
            catch(Exception e)
            {
                Logger.WriteLog( this.ToString() + e.Message, Logger.LogLevel.ERROR );
                Logger.WriteLog( this.ToString() + e.StackTrace, Logger.LogLevel.ERROR );
				// On any failure the half-built socket is closed and dropped, so a later Init
				// starts again with a new one.
				_isActive = false;

				if( _socket != null )
				{
					try 
					{
						_socket.Close();
						_socket = null;
					}
					catch(Exception){ _socket = null; }				
				}
            }

            return success;
        }
		
        public override bool UnInit()
        {
            bool success = false;

			_isActive = false;

            try
            {
                Logger.WriteLog( this.ToString() + "uninitializing...", Logger.LogLevel.HIGH );

				// Disable socket asynchronous operations.
				if( _socket != null )
				{	
					// Cleared first so that errors the receiver thread and Send meet after the
					// socket is closed are not logged.
					_reportErrors = false;

					_socket.ReceiveTimeout = 0;

					try
					{
						_socket.GetStream().Close();
					}
					catch(Exception e)
					{
						Logger.WriteLog( this.ToString() + e.Message, Logger.LogLevel.ERROR );
						Logger.WriteLog( this.ToString() + e.StackTrace, Logger.LogLevel.ERROR );
					}
					
					try
					{
						_socket.Close();
					}
					catch(Exception e)
					{
						Logger.WriteLog( this.ToString() + e.Message, Logger.LogLevel.ERROR );
						Logger.WriteLog( this.ToString() + e.StackTrace, Logger.LogLevel.ERROR );
					}

					_socket = null;
				}

				// The base StopThreads clears the net and error listeners, so callers have to
				// subscribe again before a later Init.
				success = StopThreads();
				GC.Collect();
            }
            catch(Exception e)
            {
                Logger.WriteLog( this.ToString() + e.Message, Logger.LogLevel.ERROR );
                Logger.WriteLog( this.ToString() + e.StackTrace, Logger.LogLevel.ERROR );
            }
			Logger.WriteLog( this.ToString() + "uninitialized", Logger.LogLevel.HIGH );

            return success;
        }

        /// <summary>
        /// Send a byte block.
        /// </summary>
        /// <param name="msg">Block to be sent.</param>
        /// <returns>False if the block couldn't be sent</returns>
        public override bool Send( byte[] msg )
        {	
            bool success = false;
        
			if( _socket != null )
			{
				try
				{
					// The frame is the length as 4 bytes in the machine's byte order from
					// BitConverter, followed by the payload, as MessageAccumulator expects; a
					// 10-byte message goes out as 14 bytes.
					byte[] sendData = new byte[4+msg.Length];
					byte[] blockSize = BitConverter.GetBytes( msg.Length );
					FenviVo.Generic.Util.CopyArray( blockSize, 0, sendData, 0, blockSize.Length );
					FenviVo.Generic.Util.CopyArray( msg, 0, sendData, blockSize.Length, msg.Length );
					
					_socket.GetStream().Write( sendData, 0, sendData.Length );
					_socket.GetStream().Flush();
                    // Only a completed write updates the activity time here; the receiver thread
                    // updates it for reads.
                    _lastSendReceiveOccuredAt = DateTime.Now;
					success = true;
				}
				catch(Exception e)
				{
					// The socket is left open; closing it is done by the receiver thread or by
					// UnInit.
					_isActive = false;

					if( _reportErrors )
					{
						Logger.WriteLog( this.ToString() + e.Message, Logger.LogLevel.ERROR );
						Logger.WriteLog( this.ToString() + e.StackTrace, Logger.LogLevel.ERROR );
					}
				}
			}
			else
			{
				// A null socket means Init never succeeded or the connection has already been
				// closed.
				Logger.WriteLog( this.ToString() + "TcpCommHandler.Send: unknown/unavailable remote endpoint." );
			}
		
            return success;
        }
        
       /// <summary>
        /// Send a byte block to a specific endpoint. The endpoint is ignored, the block
        /// is sent over the connected socket.
        /// </summary>
        /// <param name="msg">Block to be sent.</param>
        /// <param name="remoteEP">Remote endpoint</param>
        /// <returns>False if the block couldn't be sent</returns>
         public override bool SendTo( byte[] msg, IPEndPoint remoteEP )
        {	
            // The connection has only one peer, so remoteEP is not used.
            return Send( msg );
        }

		public override string ToString()
		{
			// Used as the prefix of every log line this handler writes.
			return string.Format( "<TCP client (local port {0}) for {1}> ", _localPort, this._remoteEP );
		}

		/// <summary>
		/// IGMP notsupported.
		/// </summary>
		public override bool JoinMulticastGroup(IPAddress multicastAddr)
		{
			// A TCP connection cannot join a multicast group, so every multicast member here only
			// logs, and the join methods return false.
			Logger.WriteLog( this.ToString() + "IGMP insupported", Logger.LogLevel.ERROR );
			return false;
		}

		/// <summary>
		/// IGMP notsupported.
		/// </summary>		
		public override bool JoinMulticastGroup(int ifindex,IPAddress multicastAddr)
		{
			Logger.WriteLog( this.ToString() + "IGMP insupported", Logger.LogLevel.ERROR );
			return false;
		}
	
		/// <summary>
		/// IGMP notsupported.
		/// </summary>		
		public override bool JoinMulticastGroup(IPAddress multicastAddr, int timeToLive)
		{
			Logger.WriteLog( this.ToString() + "IGMP insupported", Logger.LogLevel.ERROR );
			return false;
		}

		/// <summary>
		/// IGMP notsupported.
		/// </summary>				
		public override void DropMulticastGroup(IPAddress multicastAddr)
		{
			Logger.WriteLog( this.ToString() + "IGMP insupported", Logger.LogLevel.ERROR );
		}

		public override void DropMulticastGroup(IPAddress multicastAddr,int ifindex)
		{
			Logger.WriteLog( this.ToString() + "IGMP insupported", Logger.LogLevel.ERROR );

		}
    }
}

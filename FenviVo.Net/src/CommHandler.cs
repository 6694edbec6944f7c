using System;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;

using FenviVo.Events;
using FenviVo.Threading;

namespace FenviVo.Net
{
	/// <summary>
	///  Abstract communication handler class.
	///</summary>
	public abstract class CommHandler          
	{
		////////////////////         
		// Protected attributes
		////////////////////
		// Base attributes
		/// <summary>
		/// Local port used for communication.
		/// </summary>
		protected ushort             _localPort     = 0;
		/// <summary>
		/// Remote endpoint.
		/// </summary>
		protected IPEndPoint         _remoteEP      = null; 
		// Threads
		protected Thread             _thrdReceiver  = null;         
		//
		protected bool               _isActive      = false;
		//
		protected ICommHandlerOwner	 _owner			= null;

		// Timer-related variables for inactivity monitoring
		protected System.Timers.Timer _tmrInactivityDetection			  = null;
		/// <summary>
		/// Set by no code in this class; subclasses that start _tmrInactivityDetection are expected
		/// to keep it in step with the timer.
		/// </summary>
		protected bool                _isInactivityDetectionTimerActive	  = false;
		/// <summary>
		/// Only subclasses write this; TcpCommHandler updates it on every successful write and
		/// on every read.
		/// </summary>
		protected DateTime			  _lastSendReceiveOccuredAt			  = DateTime.Now;
		/// <summary>
		/// TimeSpan.MaxValue means no limit; TcpCommHandler.Init applies any other value as the
		/// socket receive timeout in milliseconds.
		/// </summary>
		protected TimeSpan			  _timeToLive						  = TimeSpan.MaxValue;

		/// <summary>
		/// Cleared during UnInit so the receiver thread does not log the exceptions caused by
		/// closing its own socket.
		/// </summary>
		protected bool				  _reportErrors						  = true;

		/// <summary>
		/// Seeded from the creation time in ticks, so two handlers made within one tick start with
		/// the same value unless Hash is set.
		/// </summary>
		protected long				  _hash								  = DateTime.Now.Ticks;

		///////////////////
		// Private attributes.
		///////////////////
		#region Events

		private NetEventHandler _netEventHandler = null;
		/// <summary>
		/// Like _netEventHandler, this is cleared by StopThreads, so listeners must subscribe again
		/// after a restart.
		/// </summary>
		private ErrorEventHandler _errorEventHandler = null;
		/// <summary>
		/// StopThreads does not clear this one, so internal listeners survive an UnInit/Init cycle.
		/// </summary>
		private InternalEventHandler _internalEventHandler = null;

        /// <summary>
        /// Network event to which the events published by the handler will be sent.
        /// </summary>
        public event NetEventHandler NetEventHandler
        {
            // Synchronized locks on the instance, so subscribe and unsubscribe from several
            // threads cannot lose a delegate in the Combine/Remove read-modify-write.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add{ _netEventHandler = (NetEventHandler)Delegate.Combine( _netEventHandler, value ); }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove{ _netEventHandler = (NetEventHandler)Delegate.Remove( _netEventHandler, value ); }
        }

        /// <summary>
        /// Error event to which the events published by the handler will be sent.
        /// </summary>
        public event ErrorEventHandler ErrorEventHandler
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add{ _errorEventHandler = (ErrorEventHandler)Delegate.Combine( _errorEventHandler, value ); }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove{ _errorEventHandler = (ErrorEventHandler)Delegate.Remove( _errorEventHandler, value ); }
        }

        /// <summary>
        /// Internal event to which the events published by the handler will be sent.
        /// </summary>
        public event InternalEventHandler InternalEventHandler
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add{ _internalEventHandler = (InternalEventHandler)Delegate.Combine( _internalEventHandler, value ); }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove{ _internalEventHandler = (InternalEventHandler)Delegate.Remove( _internalEventHandler, value ); }
        }	               
        #endregion

        #region Methods

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="localPort">Local port used for communication.</param>
        public CommHandler(ushort localPort)
        {
            // The remote endpoint stays null here; a subclass must supply one before connecting.
            _localPort = localPort;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="localPort">Local port used for communication.</param>
        /// <param name="remoteEP">Remote endpoint</param>
        public CommHandler(ushort localPort, IPEndPoint remoteEP)
        {
            _localPort = localPort;
            _remoteEP  = remoteEP;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="remoteEP">Remote endpoint</param>		
        public CommHandler(IPEndPoint remoteEP)
        {
            // Local port 0 lets the system choose; TcpCommHandler.Init reads the chosen port back
            // afterwards.
            _remoteEP  = remoteEP;
        }

        /// <summary>
        /// Dispatch the registered net event listeners of a net event
        /// </summary>
        /// <param name="e">Event</param>
        protected void NotifyNetEventListeners( NetEventArgs e )
        {
            // The field is read once, so a concurrent unsubscribe or StopThreads cannot null it
            // between the test and the call; listeners run on the caller's thread, here the
            // receiver thread.
            NetEventHandler handler = _netEventHandler;
            if( handler != null ) handler( this, e );
        }

        /// <summary>
        /// Dispatch the registered error event listeners of an error event
        /// </summary>
        /// <param name="e">Event</param>
        protected void NotifyErrorEventListeners( ErrorEventArgs e )
        {
            ErrorEventHandler handler = _errorEventHandler;
            if( handler != null ) handler( this, e );
        }

        /// <summary>
        /// Dispatch the registered internal event listeners of an internal event
        /// </summary>
        /// <param name="e">Event</param>
        protected void NotifyInternalEventListeners( InternalEventArgs e )
        {
            InternalEventHandler handler = _internalEventHandler;
            if( handler != null ) handler( this, e );
        }

        /// <summary>
        /// Start worker threads.
        /// </summary>
        protected virtual bool StartThreads()
        {
            // Always returns true; a failure to start the thread surfaces as an exception, not as
            // false.
            bool success = false;

            _thrdReceiver	= new Thread( ReceiverThreadProc );
            // Above normal so received data is drained promptly while the application is busy
            // elsewhere.
            _thrdReceiver.Priority = ThreadPriority.AboveNormal;
            _thrdReceiver.Start();					

            success = true;		

            return success;
        }

        /// <summary>
        /// Receiver thread procedure. This procedure is a virtual method that has to be 
        /// implemented in protocol-specific subclasses.
        /// </summary>
        protected abstract void ReceiverThreadProc();

        /// <summary>
        /// Stop worker threads.
        /// </summary>
        protected virtual bool StopThreads()
        {
            // The receiver thread is not joined or aborted here; it ends on its own once its
            // socket is closed.
            bool success = false;	

            // Dropping the listeners first means no net or error event reaches them after this
            // point, even if the receiver thread is still finishing.
            _netEventHandler = null;
            _errorEventHandler = null;

            success = true;

            return success;
        }
        #endregion

        #region Properties

        /// <summary>
        /// This property returns false if the communication handler is not active.
        /// </summary>
        public bool IsActive
        {
            get{ return _isActive; }
        }

        /// <summary>
        /// Dispatch a net event
        /// </summary>
        /// <param name="e">Event</param>
        protected virtual void DispatchEvent( NetEventArgs e )
        {
            NotifyNetEventListeners( e );
        }

        /// <summary>
        /// Dispatch an error event
        /// </summary>
        /// <param name="e">Event</param>
        protected virtual void DispatchEvent( ErrorEventArgs e )
        {
            NotifyErrorEventListeners( e );
        } 

        /// <summary>
        /// Initialize communication link. This procedure is a virtual method that has to
        /// be implemented in protocol-specific subclasses.
        /// </summary>
        /// <returns>False if the initialization didn't succeed.</returns>
        public abstract bool Init();

        /// <summary>
        /// Get local port.
        /// </summary>
        public ushort LocalPort
        {
            get{ return _localPort; }
        }

        /// <summary>
        /// Get remote endpoint
        /// </summary>
        public IPEndPoint RemoteEP
        {
            get{ return _remoteEP; }
        }

        /// <summary>
        /// Owner of the handler.
        /// </summary>
        public ICommHandlerOwner Owner
        {
            get{ return _owner; }
            set{ _owner = value; }
        }

        /// <summary>
        /// Uninitialize communication link. This procedure is a virtual method that has to
        /// be implemented in protocol-specific subclasses.
        /// </summary>
        /// <returns>False if the uninitialization didn't succeed.</returns>
        public abstract bool UnInit();

        /// <summary>
        /// Send a byte block. This procedure is a virtual method that has to be implemented
        /// in protocol-specific subclasses.
        /// </summary>
        /// <param name="msg">Block to be sent.</param>
        /// <returns>False if the block couldn't be sent</returns>
        public abstract bool Send( byte[] msg );

        /// <summary>
        /// Send a byte block to a specific endpoint. This procedure is a virtual method that has to be implemented
        /// in protocol-specific subclasses.
        /// </summary>
        /// <param name="msg">Block to be sent.</param>
        /// <param name="remoteEP">Remote endpoint</param>
        /// <returns>False if the block couldn't be sent</returns>
        public abstract bool SendTo( byte[] msg, IPEndPoint remoteEP );

        /// <summary>
        /// TTL of a stream
        /// </summary>
        public TimeSpan TimeToLive
        {
            get
            {
                return _timeToLive;
            }
            set
            {
                // Only applied to the socket on the next Init; changing it on an active handler
                // has no effect on the current connection.
                _timeToLive = value;
            }
        }

        /// <summary>
        /// Hash
        /// </summary>
        public long Hash
        {
            get { return _hash; }
            set { _hash = value; }
        }

        /// <summary>
        /// Last communication time
        /// </summary>
        public DateTime LastSendReceiveOccuredAt
        {
            get{ return _lastSendReceiveOccuredAt; }
        }

        /// <summary>
        /// Join a specified UDP multicast group. <p>
        /// Applies to IGMP v1 and v2.
        /// </summary>
        /// <param name="multicastAddr">The multicast address to join.</param>
        /// <returns>True if the join succeeds.</returns>
        public abstract bool JoinMulticastGroup(IPAddress multicastAddr);

        /// <summary>
        /// Join the specified UDP multicast group on the specified local address. <p>
        /// Applies to IGMP v3.
        /// </summary>
        /// <param name="ifindex">The local interface where to join the multicast group.</param>
        /// <param name="multicastAddr">The multicast address to join.</param>
        /// <returns>True if the join succeeds.</returns>
        public abstract bool JoinMulticastGroup(int ifindex, IPAddress multicastAddr);

        /// <summary>
        /// Join a UDP multicast group with multicast options. <p>
        /// Applies to IGMP v3.
        /// </summary>
        /// <param name="multicastAddr">the multicast address to join</param>
        /// <param name="timeToLive">the multicast ttl</param>
        /// <returns>True if the join succeeds.</returns>
        public abstract bool JoinMulticastGroup(IPAddress multicastAddr, int timeToLive);

        /// <summary>
        /// Drop the multicast group membership on all interfaces.
        /// </summary>
        /// <param name="multicastAddr">The multicast address to drop.</param>
        public abstract void DropMulticastGroup(IPAddress multicastAddr);

        /// <summary>
        /// Drops the multicast group membership on the specified local address.<p>
        /// Applies to IGMP v3.
        /// </summary>
        /// <param name="ifindex">The local interface where to drop the multicast group.</param>
        /// <param name="multicastAddr">The multicast address to drop.</param>
        public abstract void DropMulticastGroup(IPAddress multicastAddr, int ifindex);

        #endregion
    }
}

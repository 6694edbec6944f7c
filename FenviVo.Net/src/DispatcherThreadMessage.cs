using FenviVo.Threading;
using System;

namespace FenviVo.Net
{
    /// <summary>
    /// Carries an event to be raised on another thread; the ids start at 1001 and only need to be
    /// unique among dispatcher messages.
    /// </summary>
    internal class DispatcherThreadMessage : ThreadMessage
    {
        #region Message types

        /// <summary>
        /// Dispatch event.
        /// </summary>
        public const uint TM_DISPATCH_NET_EVENT         = 1001;	
        /// <summary>
        /// Dispatch error event.
        /// </summary>
        public const uint TM_DISPATCH_ERROR_EVENT       = 1002;	
        /// <summary>
        /// Dispatch internal event.
        /// </summary>
        public const uint TM_DISPATCH_INTERNAL_EVENT    = 1003;	


        #endregion

        #region Methods

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="id">Id of the thread message.</param>
        public DispatcherThreadMessage( uint id ) : base( id )
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="id">Id of the thread message.</param>
        /// <param name="e">Associated event</param>
        public DispatcherThreadMessage( uint id, EventArgs e ) : base( id )
        {
            // Held as plain EventArgs; the receiver casts it back according to the message id.
            _event = e;
        }

        #endregion

        #region Properties
        private EventArgs _event = null;

        /// <summary>
        /// Get event
        /// </summary>
        public EventArgs Event {get{ return _event; }}

        #endregion
    }
}

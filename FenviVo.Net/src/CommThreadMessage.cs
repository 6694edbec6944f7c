using System.Net;
using FenviVo.Threading;

namespace FenviVo.Net
{
    /// <summary>
    /// CommThreadMessage a specialized ThreadMessage for communication classes
    /// </summary>
    internal class CommThreadMessage : ThreadMessage
    {
        #region Message types

        /// <summary>
        /// Send block.
        /// </summary>
        public const uint TM_SEND = 1001;	

        #endregion
        
        #region Methods

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="id">Id of the thread message.</param>
        public CommThreadMessage( uint id ) : base( id )
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="id">Id of the thread message.</param>
        /// <param name="message">Associated message</param>
        /// <param name="remoteEP">Associated remote endpoint</param>
        public CommThreadMessage( uint id, byte[] message, IPEndPoint remoteEP ) : base( id )
        {
            // The array is stored as given, so the caller must not reuse it until the message has
            // been sent.
            _message = message;
            _remoteEP = remoteEP;
        }

        #endregion

        #region Properties
        private byte[]     _message		= null;
        private IPEndPoint _remoteEP	= null;

        /// <summary>
        /// Get the message to be sent as an array of bytes
        /// </summary>
        public byte[] Message {get{ return _message; }}

        /// <summary>
        /// Get the destination endpoint for the message to be sent
        /// </summary>
        public IPEndPoint RemoteEP {get{ return _remoteEP; }}

        #endregion        
    }
}

using System;
using System.Net;
using System.Runtime.CompilerServices;
using FenviVo.Events;
using FenviVo.Generic;

namespace FenviVo.Net
{
	/// <summary>
	/// For TCP stream reconstruction.
	/// </summary>
	public class MessageAccumulator
	{
		// Events
        /// <summary>
        /// Net event to which the events published by the accumulator are sent 
        /// </summary>
 		public event NetEventHandler NetEventHandler
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add{ _netEventHandler = (NetEventHandler)Delegate.Combine( _netEventHandler, value ); }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove{ _netEventHandler = (NetEventHandler)Delegate.Remove( _netEventHandler, value ); }
        }

		private NetEventHandler _netEventHandler = null;
        
		/// <summary>
		/// Size (in bytes) of length part of the tcp data chunck.
		/// </summary>
		private const int DATA_LENGTH_PART = 4;

		// accumulating buffer for incomplete messages
		protected byte[] _buffer				= null; 
		// current location in the accumulator
		protected int _currentPos				= 0;
		// announced length of the message being accumulated
		private int _messageLength				= 0;
		// length prefix bytes received so far
		private byte[] _header					= new byte[DATA_LENGTH_PART];
		private int _headerPos					= 0;
		// endpoint
		protected IPEndPoint _endpoint			=  null;
		
		public MessageAccumulator( IPEndPoint endpoint )
		{
			_endpoint = endpoint;
		}

		public bool Append(byte[] chunk, int index, int length)
		{	
			while(length > 0)
			{
				// if we're not accumulating yet - determine the buffer length
				// & start with it	
				if (_buffer == null)
				{
					// we need DATA_LENGTH_PART bytes to find out the length; a length split
					// across reads is kept in _header until its last byte arrives
					int lenOfHeader = Math.Min(length, MessageAccumulator.DATA_LENGTH_PART - _headerPos);
					Util.CopyArray(chunk, index, _header, _headerPos, lenOfHeader);
					_headerPos += lenOfHeader;
					index += lenOfHeader;
					length -= lenOfHeader;
					if (_headerPos < MessageAccumulator.DATA_LENGTH_PART)
					{
						break;
					}
					_headerPos = 0;
							
					// The length uses machine byte order, matching TcpCommHandler.Send.
					int messageLength = BitConverter.ToInt32( _header, 0);
					if (messageLength < 0)
					{
						throw new ProtocolViolationException( "Invalid message length: " + messageLength );
					}

					// the buffer grows with the received data up to the announced length
					_messageLength = messageLength;
					// The buffer starts at the bytes actually received rather than the announced
					// length, so a huge announced length costs no memory up front; e.g. 1,000,000
					// announced with 500 bytes in hand allocates 500.
					_buffer = new byte[Math.Min(messageLength, length)];
				}

				// take as much as you can from the chunk length left and message room left				
				int lenToBeRead = Math.Min(length, _messageLength - _currentPos);

				// A zero-length message gives a zero-sized buffer and is raised immediately with
				// an empty payload.
				EnsureCapacity(_currentPos + lenToBeRead);
					
				// copy the bytes
				Util.CopyArray(chunk, index, _buffer, _currentPos, lenToBeRead);

				// advance all the indexes
				_currentPos += lenToBeRead;
				index += lenToBeRead;
				length -= lenToBeRead;

				// if we're full - notify the client and reset accumulator
				if ( _messageLength == _currentPos )
				{
					if( _netEventHandler != null )
                    {
                        // The buffer is handed to the listener and never reused, because a new one
                        // is allocated for the next message.
                        _netEventHandler( this, new NetEventArgs( _buffer, _endpoint ) );
                    }										
					_buffer = null;
					_currentPos = 0;
					_messageLength = 0;
				}
			}
            
			return true;
		}

		private void EnsureCapacity(int required)
		{
			if (_buffer.Length >= required) return;
			// Doubles the buffer but never past the announced length; e.g. 500 growing toward
			// 1,000,000 goes 1000, 2000, and so on, while the long arithmetic avoids int overflow
			// near 2 GB.
			int capacity = (int)Math.Min((long)_buffer.Length * 2, (long)_messageLength);
			// A large chunk can need more than double at once; take the exact requirement then.
			if (capacity < required) capacity = required;
			byte[] grown = new byte[capacity];
			Util.CopyArray(_buffer, 0, grown, 0, _currentPos);
			_buffer = grown;
		}

		/// <summary>
		/// Reset 
		/// </summary>
		public void Reset()
		{
			// Any partly received message is discarded; the next bytes must start with a length
			// prefix.
			_buffer = null;
			_currentPos = 0;
			_messageLength = 0;
			_headerPos = 0;
		}

		/// <summary>
		/// Endpoint
		/// </summary>
		public IPEndPoint Endpoint
		{
			get{ return _endpoint; }
		}
	}
}

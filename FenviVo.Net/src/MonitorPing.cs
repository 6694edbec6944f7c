/*
 * Reports the state of a connection as an 18-byte payload after the NetMessage header: an 8-byte
 * duration in milliseconds, an 8-byte connection time in Unix milliseconds, an attempt counter
 * byte and a stage byte. The class's only constructor builds it from received bytes through
 * DeSerialize. Serialize writes the four fields back in the same order with BitConverter, which
 * uses the byte order of the running machine.
 */
using System;
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
	//============================================================
	// class MonitorPing
	//============================================================
	public class MonitorPing : NetMessage
	{
		private long				_connDurationMillisec = 0;
		/// <summary>
		/// These defaults stay in place when the buffer is too short for DeSerialize to read the
		/// fields.
		/// </summary>
		private DateTime			_connTime = DateTime.Now;
		private byte				_attempt = 0;
		private eConnectionStage	_stage = eConnectionStage.broadcast_list_update;
	
		public MonitorPing( byte[] msg )
		{
			DeSerialize( eSerializationVersion.v1, msg );
		}

		protected override int DeSerialize( eSerializationVersion version, byte[] msg )
		{
			int	next = base.DeSerialize( version, msg );
		
			// 8 + 8 + 1 + 1 = 18 bytes must follow the header; a shorter buffer returns -1 and
			// keeps the defaults.
			if( next > 0  &&  msg.Length - next >= 8 + 8 + 1 + 1 )
			{
				_connDurationMillisec	= BitConverter.ToInt64( msg, next );
				next+= 8;

				// The stored Unix milliseconds are turned back into a DateTime by the Util call
				// that matches the one in Serialize.
				_connTime				= Util.UnixMillisecondsToDateTime( BitConverter.ToInt64( msg, next ) );
				next += 8;

				_isValid = true;

				_attempt				= msg[next];
				next++;

				// The byte is cast straight to the enum, so a value the enum does not define is
				// kept as a bare number.
				_stage					= (eConnectionStage)(msg[next]);
				next++;

				return next;
			}

			return -1;
		}

		public override byte[] Serialize( eSerializationVersion version )
		{
			byte[]	header = base.Serialize( version );
			byte[]	data = new byte[ header.Length + 8 + 8 + 1 + 1 ];

			int		pos = 0;
			byte[]	bytes = null;

			Util.CopyArray( header, 0, data, pos, header.Length );
			pos += header.Length;

			bytes = BitConverter.GetBytes( _connDurationMillisec );
			Util.CopyArray( bytes, 0, data, pos, bytes.Length );
			pos += bytes.Length;

			bytes = BitConverter.GetBytes( Util.DateTimeToUnixMilliseconds( _connTime ) );
			Util.CopyArray( bytes, 0, data, pos, bytes.Length );
			pos += bytes.Length;

			data[pos] = _attempt;
			pos++;

			data[pos] = (byte)_stage;
			pos++;

			return data;
		}

		public TimeSpan ConnDuration
		{
			// The stored milliseconds become a TimeSpan, e.g. 90000 gives 1 minute 30 seconds.
			get { return TimeSpan.FromMilliseconds( _connDurationMillisec ); }
		}

		public DateTime ConnTime
		{
			get { return _connTime; }
		}

		public byte Attempt
		{
			get { return _attempt; }
		}

		public eConnectionStage Stage
		{
			get { return _stage; }
		}

		public override string ToString()
		{
			return string.Format( "MonitorPing: {0}, stage: {1}, attempt: {2}, conn duration: {3}, conn time: {4}", base.ToString(), Stage, Attempt, ConnDuration, ConnTime );
		}
	}
}

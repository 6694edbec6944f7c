/*
 * Announces a motion detection on a grabber, carrying its Guid, a time and a preview image after
 * the NetMessage header. Serialize turns the image into bytes with Util and writes 16 Guid bytes,
 * 8 bytes of Unix milliseconds, a 4-byte image length and then the image bytes. DeSerialize, run
 * by the byte-array constructor, reads them back in that order, rebuilds the image from the
 * length-prefixed bytes and returns the offset after them, or -1.
 */
using System;
using System.Drawing;
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
	//============================================================
	// class MotionDetectionNotification
	//============================================================
	public class MotionDetectionNotification : NetMessage
	{
		/// <summary>
		/// 16 Guid bytes plus 8 time bytes plus 4 length bytes; the image bytes follow on top of
		/// this.
		/// </summary>
		private const int		MIN_DATA_LENGTH = 28;	// bytes

		private Guid			_grabber = Guid.Empty;
		/// <summary>
		/// The default adds the local zone's UTC offset to the local time; a received message
		/// replaces it with the time that was sent.
		/// </summary>
		private DateTime		_time	 = DateTime.Now.Add( TimeZone.CurrentTimeZone.GetUtcOffset( DateTime.Now ) );
		private Image			_preview = null;

		public MotionDetectionNotification( eOriginatorType originatorType, Guid grabber, Image preview ) : base( NetMessage.ID_MOTION_DETECTION_NOTIFICATION, originatorType )
		{
			_grabber = grabber;
			_preview = preview;
		}

		public MotionDetectionNotification( byte[] msg )
		{
			DeSerialize( eSerializationVersion.v1, msg );
		}

		/// <summary>
		/// Reads back what Serialize writes; an image length past the end of the buffer throws, and
		/// the catch returns -1.
		/// </summary>
		protected override int DeSerialize( eSerializationVersion version, byte[] msg )
		{
			int	next = base.DeSerialize( version, msg );

			try
			{
				if( next > 0  &&  msg.Length - next >= MIN_DATA_LENGTH )
				{
					byte[]	guid = new byte[16];
					Util.CopyArray( msg, next, guid, 0, 16 );
					_grabber = new Guid( guid );
					next += 16;

					// The time comes as Unix milliseconds and is turned back into a DateTime by
					// the Util call matching the one in Serialize.
					_time = Util.UnixMillisecondsToDateTime( BitConverter.ToInt64( msg, next ) );
					next += 8;

					// The 4-byte length gives the image size, e.g. 2000 means the next 2000 bytes
					// are the image and next then moves on by 2000.
					int	len = BitConverter.ToInt32( msg, next );
					next += 4;

					byte[]	data = new byte[len];
					Util.CopyArray( msg, next, data, 0, len );
					_preview = Util.ByteArray2Image( data );
					next += len;

					_isValid = true;

					return next;
				}
			}
			catch( Exception e )
			{
				System.Console.WriteLine( "### " + e.Message );
			}

			return -1;
		}

		public override byte[] Serialize( eSerializationVersion version )
		{
			byte[]	header	= base.Serialize( version );
			byte[]	previewBytes	= Util.Image2ByteArray( _preview );
			// 16 + 8 + 4 are the Guid, the time and the image length, followed by the image bytes.
			byte[]	data	= new byte[ header.Length + 16 + 8 + 4 + previewBytes.Length ];

			int		pos = 0;
			byte[]	timeBytes = null;

			Util.CopyArray( header, 0, data, pos, header.Length );
			pos += header.Length;

			Util.CopyArray( _grabber.ToByteArray(), 0, data, pos, 16 );
			pos += 16;
		
			timeBytes = BitConverter.GetBytes( Util.DateTimeToUnixMilliseconds( _time ) );
			Util.CopyArray( timeBytes, 0, data, pos, timeBytes.Length );
			pos += timeBytes.Length;
		
			// The length prefix always takes 4 bytes, the size of an int, which is what
			// BitConverter.ToInt32 reads back.
			Util.CopyArray( BitConverter.GetBytes(previewBytes.Length), 0, data, pos, 4 );
			pos += 4;

			Util.CopyArray( previewBytes, 0, data, pos, previewBytes.Length );
			pos += previewBytes.Length;
		
			return data;
		}

		public Guid Grabber
		{
			get { return _grabber; }
		}

		public DateTime Time
		{
			get { return _time; }
		}

		public Image Preview
		{
			get { return _preview; }
		}

		public override string ToString()
		{
			return string.Format( "MotionDetectionNotification: {0}; grabber={1}; time: {2}", base.ToString(), _grabber, _time );
		}
	}
}

/*
 * Carries one chunk of a media frame as a network message: a timestamp, a chunk serial number, a
 * total chunk count, a format code and up to 65535 data bytes. The first constructor copies a
 * slice of the caller's buffer. Serialize appends the fixed body and the data after the base
 * header. The byte-array constructor runs DeSerialize, which reads the same layout back and sets
 * _isValid only after the whole body is parsed. BitConverter is used in both directions, so the
 * multi-byte fields follow the host's byte order.
 */
using System;
using System.Text;
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
    public class MobileMediaFrame : NetMessage
    {
        /// <summary>
        /// Size of the fixed body ahead of the data: 8 timestamp + 1 serial + 1 total + 1 format +
        /// 2 data length = 13 bytes.
        /// </summary>
        private const int MIN_DATA_LENGTH = 13;

        private Int64 _timestamp = 0;
        private byte _serial = 0;
        private byte _total = 0;
        private eFrameFormat _format = eFrameFormat.unknown;
        private byte[] _data = new byte[0];

        /// <summary>
        /// MobileMediaFrame constructor
        /// </summary>
        /// <param name="originatorType">Who is sender of this message: Server, Client or Grabber</param>
        /// <param name="timestamp">timestamp of frame</param>
        /// <param name="serial">serial number of part of serialised image data</param>
        /// <param name="total">total number of parts of serialised image data</param>
        /// <param name="format">format of image data</param>
        /// <param name="data">image data</param>
        /// <param name="offset">offset in data array</param>
        /// <param name="length">length of portion of data array</param>
        public MobileMediaFrame( eOriginatorType originatorType,
            long timestamp, byte serial, byte total, eFrameFormat format, byte[] data, int offset, int length )
            : base( NetMessage.ID_MOBILE_MEDIA_FRAME, originatorType )
        {
            _timestamp = timestamp;
            _serial = serial;
            _total = total;
            _format = format;
            // _data is a new array of exactly length bytes. With offset 100 and length 1000, bytes
            // 100..1099 of data are copied into it.
            _data = new byte[length];
            Util.CopyArray( data, offset, _data, 0, _data.Length );
        }

        /// <summary>
        /// MobileMediaFrame constructor
        /// </summary>
        /// <param name="msg"></param>
        public MobileMediaFrame( byte[] msg )
        {
            // The returned index is dropped, so success or failure shows only through the validity
            // flag that DeSerialize sets.
            DeSerialize( eSerializationVersion.v1, msg );
        }

        protected override int DeSerialize( eSerializationVersion version, byte[] msg )
        {
            // A positive index means the base header was read, and it points at the first body
            // byte.
            int index = base.DeSerialize( version, msg );

            try
            {
                // The 13 fixed bytes must follow the header; otherwise -1 is returned and the
                // message stays invalid.
                if ( index > 0 && msg.Length - index >= MIN_DATA_LENGTH )
                {
                    _timestamp = BitConverter.ToInt64( msg, index );
                    index += 8;
                    _serial = msg[index];
                    ++index;
                    _total = msg[index];
                    ++index;
                    _format = (eFrameFormat)msg[index];
                    ++index;
                    // This unsigned 16-bit length (0..65535) is not covered by the length check
                    // above.
                    int len = BitConverter.ToUInt16( msg, index );
                    index += 2;
                    _data = new byte[len];
                    Util.CopyArray( msg, index, _data, 0, len );
                    index += len;

                    _isValid = true;
                    // The returned offset lies just past the data: a 3-byte header and 20 data
                    // bytes give 3 + 13 + 20 = 36.
                    return index;
                }
            }
            catch ( Exception e )
            {
                // Any exception raised while parsing is logged to the console and becomes the -1
                // result below.
                Console.WriteLine( "### " + e.Message );
            }
            return -1;
        }

        public override byte[] Serialize( eSerializationVersion version )
        {
            byte[] msg = base.Serialize( version );

            // For example, the 3-byte header and a 1000-byte chunk give 3 + 13 + 1000 = 1016
            // bytes.
            byte[] ret = new byte[msg.Length + MIN_DATA_LENGTH + _data.Length];
            int index = 0;
            Util.CopyArray( msg, 0, ret, index, msg.Length ); index += msg.Length;
            Util.CopyArray( BitConverter.GetBytes( _timestamp ), 0, ret, index, 8 ); index += 8;
            ret[index] = _serial;
            ++index;
            ret[index] = _total;
            ++index;
            ret[index] = (byte)_format;
            ++index;
            // The reader takes these same two bytes as its count of data bytes to copy.
            Util.CopyArray( BitConverter.GetBytes( (UInt16)_data.Length ), 0, ret, index, 2 );
            index += 2;
            Util.CopyArray( _data, 0, ret, index, _data.Length );
            index += _data.Length;

            return ret;
        }

        public long Timestamp { get { return _timestamp; } }
        public byte Serial { get { return _serial; } }
        public byte Total { get { return _total; } }
        public eFrameFormat Format { get { return _format; } }
        public byte[] Data { get { return _data; } }
        
        public override string ToString()
        {
            string descr = "MobileMediaFrame:{0}; format: {1}, data: {2} B ({3}/{4})";

            object[] o = new object[5] { base.ToString(), _format, _data.Length, _serial, _total };

            return string.Format( descr, o );
        }
    }
}

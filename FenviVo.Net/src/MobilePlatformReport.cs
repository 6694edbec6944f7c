/*
 * Reports a mobile device's platform name, IMEI string and transport kind as a network message.
 * After the base header, Serialize writes a one-byte UTF-8 byte count and the bytes of the
 * platform, then the same for the IMEI, then one transport byte. DeSerialize reads this back and
 * accepts a body that stops right after the platform, leaving the IMEI and transport at their
 * defaults. The byte-array constructor parses with version v1 and leaves the outcome in _isValid.
 */
using System;
using System.Text;

using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
    public class MobilePlatformReport : NetMessage
    {
        /// <summary>
        /// Only the one-byte platform length must follow the header; the platform string itself may
        /// be empty.
        /// </summary>
        private const int MIN_DATA_LENGTH = 1;

        private String _platform = "";
        private String _imei = "";
        /// <summary>
        /// Kept when the body carries no transport byte.
        /// </summary>
        private eTransport _transport = eTransport.gsm;

        /// <summary>
        /// MobilePlatformReport constructor
        /// </summary>
        /// <param name="originatorType">Who is sender of this message: Server, Client or Grabber</param>
        public MobilePlatformReport( eOriginatorType originatorType, String platform, String imei, eTransport transport )
            : base( NetMessage.ID_MOBILE_PLATFORM_REPORT, originatorType )
        {
            _platform = platform;
            _imei = imei;
            _transport = transport;
        }

        /// <summary>
        /// MobilePlatformReport constructor
        /// </summary>
        /// <param name="msg"></param>
        public MobilePlatformReport( byte[] msg )
        {
            DeSerialize( eSerializationVersion.v1, msg );
        }

        protected override int DeSerialize( eSerializationVersion version, byte[] msg )
        {
            int index = base.DeSerialize( version, msg );

            try
            {
                if ( index > 0 && msg.Length - index >= MIN_DATA_LENGTH )
                {                   
                    // UTF-8 byte count of the platform (0..255). Zero leaves _platform at its
                    // empty default.
                    int platformLen = msg[index];
                    ++index;
                    if ( platformLen > 0 )
                    {
                        _platform = System.Text.Encoding.UTF8.GetString( msg, index, platformLen );
                        index += platformLen;
                    }

                    // A body that ends right after the platform is still accepted, and the IMEI
                    // and transport keep their field defaults.
                    if ( index < msg.Length )
                    {
                        int imeiLen = msg[index];
                        ++index;
                        if ( imeiLen > 0 )
                        {
                            _imei = System.Text.Encoding.UTF8.GetString( msg, index, imeiLen );
                            index += imeiLen;
                        }

                        // There is no separate bounds check before this read; a missing byte
                        // raises an exception, which the catch turns into -1.
                        _transport = (eTransport)msg[index];
                        ++index;
                    }

                    // Returns the offset just past the last field. A 3-byte header, platform
                    // "Android" (7 bytes) and a 15-byte IMEI give 3 + 1 + 7 + 1 + 15 + 1 = 28.
                    _isValid = true;
                    return index;
                }
            }
            catch ( Exception e )
            {
                Console.WriteLine( "### " + e.Message );
            }
            return -1;
        }

        public override byte[] Serialize( eSerializationVersion version )
        {
        	byte[] msg = base.Serialize( version );

            // The buffer holds the header, a length byte plus the UTF-8 bytes for each string, and
            // one transport byte. It is sized by byte counts rather than char counts because
            // non-ASCII characters take more than one byte.
            byte[] ret = new byte[msg.Length + MIN_DATA_LENGTH + System.Text.Encoding.UTF8.GetByteCount(_platform) + MIN_DATA_LENGTH + System.Text.Encoding.UTF8.GetByteCount(_imei) + 1];
        	int index = 0;
            Util.CopyArray( msg, 0, ret, index, msg.Length ); index += msg.Length;

            // The count is stored in a single byte, which the reader takes back as 0..255.
            ret[index] = (byte)System.Text.Encoding.UTF8.GetByteCount( _platform );
            ++index;
            if ( System.Text.Encoding.UTF8.GetByteCount( _platform ) > 0 )
            {
                Util.CopyArray( System.Text.Encoding.UTF8.GetBytes( _platform ), 0, ret, index, System.Text.Encoding.UTF8.GetByteCount( _platform ) );
                index += System.Text.Encoding.UTF8.GetByteCount( _platform );
            }

            ret[index] = (byte)System.Text.Encoding.UTF8.GetByteCount( _imei );
            ++index;
            if ( System.Text.Encoding.UTF8.GetByteCount( _imei ) > 0 )
            {
                Util.CopyArray( System.Text.Encoding.UTF8.GetBytes( _imei ), 0, ret, index, System.Text.Encoding.UTF8.GetByteCount( _imei ) );
                index += System.Text.Encoding.UTF8.GetByteCount( _imei );
            }

            // Only the enum's low byte is written, and the reader casts it back.
            ret[index] = (byte)_transport;
            ++index;
            
            return ret;
        }

        public String Platform { get { return _platform; } }
        public String IMEI { get { return _imei; } }
        public eTransport Transport { get { return _transport; } }

        public override string ToString()
        {
            string descr = "MobilePlatformReport: {0}; platform: {1}; imei: {2}; transport: {3}";
            object[] o = new object[4] { base.ToString(), _platform, _imei, _transport };

            return string.Format( descr, o );
        }

    }
}

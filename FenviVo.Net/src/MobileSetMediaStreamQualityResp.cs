/*
 * Replies to a quality change with the quality in force, a success flag and an error text. The
 * constructor without a text marks success, and the one with a text marks failure. After the base
 * header, Serialize writes the quality at its minimum length, a flag byte, a one-byte UTF-8 byte
 * count and the text. DeSerialize lets FrameStreamQuality parse first and reads the flag and text
 * only when bytes remain; without them the message is still valid and success stays true.
 */
using System;
using System.Text;

using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
    /// <summary>
    /// MobileSetMediaStreamQualityResp - message from server that replies 
    /// on MobileSetMediaStreamQualityReq to set new image quality
    /// </summary>
    public class MobileSetMediaStreamQualityResp : NetMessage
    {
        private FrameStreamQuality _quality = null;
        /// <summary>
        /// True by default, so a body that ends after the quality part reads as a success.
        /// </summary>
        private bool _success = true;
        private String _errorDescription = "";

        public MobileSetMediaStreamQualityResp( eOriginatorType originatorType, FrameStreamQuality quality )
            : base( NetMessage.ID_MOBILE_SET_MEDIA_STREAM_QUALITY_RESP, originatorType )
        {
            _quality = quality;
            _success = true;
        }

        public MobileSetMediaStreamQualityResp( eOriginatorType originatorType, FrameStreamQuality quality, String errorDescription )
            : base( NetMessage.ID_MOBILE_SET_MEDIA_STREAM_QUALITY_RESP, originatorType )
        {
            _quality = quality;
            _success = false;
            _errorDescription = errorDescription;
        }

        /// <summary>
        /// MobileSetMediaStreamQualityResp constructor
        /// </summary>
        /// <param name="msg"></param>
        public MobileSetMediaStreamQualityResp( byte[] msg )
        {
            DeSerialize( eSerializationVersion.v1, msg );
        }

        protected override int DeSerialize( eSerializationVersion version, byte[] msg )
        {
            int index = base.DeSerialize( version, msg );

            try
            {
                // Only the quality part is required, and a default instance supplies its minimum
                // length.
                if ( index > 0 && msg.Length - index >= (new FrameStreamQuality()).MinSerializedLength )
                {
                    _quality = new FrameStreamQuality();
                    index = _quality.DeSerialize( version, msg, index );
                    // If the quality parse does not yield a positive offset, the message stays
                    // invalid and that offset is returned unchanged.
                    if ( index > 0 )
                    {
                        if ( index < msg.Length )
                        {
                            // Any non-zero flag byte counts as success.
                            _success = msg[index] > 0; ++index;
                            _errorDescription = System.Text.Encoding.UTF8.GetString( msg, index + 1, msg[index] );
                            index += 1 + msg[index];
                        }

                        // The message is valid once the quality has parsed, whether or not the
                        // flag and text were present.
                        _isValid = true;
                    }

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
            // Header + quality + flag byte + length byte + text bytes. For example, a 12-byte text
            // adds 1 + 1 + 12 = 14 bytes after the quality.
            byte[] ret = new byte[msg.Length + _quality.MinSerializedLength + 1 + 1 + System.Text.Encoding.UTF8.GetByteCount( _errorDescription )];
            int index = 0;

            Util.CopyArray( msg, 0, ret, index, msg.Length ); index += msg.Length;
            Util.CopyArray( _quality.Serialize( version ), 0, ret, index, _quality.MinSerializedLength ); index += _quality.MinSerializedLength;
            ret[index] = (byte)(_success ? 1 : 0); ++index;
            // The text length fits in one byte, so the reader sees it as 0..255.
            ret[index] = (byte)System.Text.Encoding.UTF8.GetByteCount( _errorDescription ); ++index;
            Util.CopyArray( System.Text.Encoding.UTF8.GetBytes( _errorDescription ), 0, ret, index,  System.Text.Encoding.UTF8.GetByteCount(_errorDescription ) ); 
            index +=  System.Text.Encoding.UTF8.GetByteCount( _errorDescription );

            return ret;
        }

        public FrameStreamQuality Quality { get { return _quality; } }
        public bool Successful { get { return _success; } }
        public String ErrorDescription { get { return _errorDescription; } }

        public override string ToString()
        {
            return string.Format( "MobileSetMediaStreamQualityResp:{0}, success: {1}, error: {2}", base.ToString(), _success, _errorDescription );
        }
    }
}

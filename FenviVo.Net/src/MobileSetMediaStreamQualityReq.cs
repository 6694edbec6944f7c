/*
 * Asks for a new frame stream quality and carries the originator's IPv4 endpoint. After the base
 * header, Serialize writes the serialized quality cut to its minimum length, then 4 address bytes
 * and 2 port bytes. DeSerialize lets FrameStreamQuality parse its part and reads the endpoint at
 * the offset that parse returns. The byte-array constructor parses with v1 and leaves the result
 * in _isValid.
 */
using System;
using System.Text;
using System.Net;

using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
    /// <summary>
    /// MobileSetMediaStreamQualityReq - message from client or grabber/encoder
    /// that asks server to change picture quality
    /// </summary>
    public class MobileSetMediaStreamQualityReq : NetMessage
    {
        private FrameStreamQuality _quality = null;
        private IPEndPoint _originatorIP = null;

        public MobileSetMediaStreamQualityReq( eOriginatorType originatorType, FrameStreamQuality quality, IPEndPoint originatorIP )
            : base( NetMessage.ID_MOBILE_SET_MEDIA_STREAM_QUALITY_REQ, originatorType )
        {
            _quality = quality;
            _originatorIP = originatorIP;
        }

        /// <summary>
        /// MobileSetMediaStreamQualityReq constructor
        /// </summary>
        /// <param name="msg"></param>
        public MobileSetMediaStreamQualityReq( byte[] msg )
        {
            DeSerialize( eSerializationVersion.v1, msg );
        }

        protected override int DeSerialize( eSerializationVersion version, byte[] msg )
        {
            int index = base.DeSerialize( version, msg );

            try
            {
                // A default FrameStreamQuality supplies the required length of the quality part,
                // and 6 more bytes hold the endpoint.
                if ( index > 0 && msg.Length - index >= (new FrameStreamQuality()).MinSerializedLength + 6 )
                {
                    _quality = new FrameStreamQuality();
                    index = _quality.DeSerialize( version, msg, index );
                    // Only a positive offset from the quality parse lets the endpoint be read; any
                    // other value is returned unchanged and leaves the message invalid.
                    if ( index > 0 )
                    {
                        long ip = BitConverter.ToUInt32( msg, index ); index += 4;
                        _originatorIP = new IPEndPoint( new IPAddress( ip ), BitConverter.ToUInt16( msg, index ) ); index += 2;
                    }

                    if ( index > 0 )
                    {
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
            byte[] ret = new byte[msg.Length + _quality.MinSerializedLength + 6];
            int index = 0;

            Util.CopyArray( msg, 0, ret, index, msg.Length ); index += msg.Length;
            // Only MinSerializedLength bytes of the serialized quality are copied, matching the
            // space reserved in ret.
            Util.CopyArray( _quality.Serialize( version ), 0, ret, index, _quality.MinSerializedLength ); index += _quality.MinSerializedLength;
                        
            Util.CopyArray( _originatorIP.Address.GetAddressBytes(), 0, ret, index, 4 ); index += 4;
            // The port is written as a signed 16-bit value but read back unsigned, so its bits
            // survive: 50000 goes out as -15536 and reads back as 50000.
            Util.CopyArray( BitConverter.GetBytes( (Int16)_originatorIP.Port ), 0, ret, index, 2 ); index += 2;
            return ret;
        }

        public FrameStreamQuality Quality { get { return _quality; } }
        public IPEndPoint OriginatorIP { get { return _originatorIP; } }

        public override string ToString()
        {
            return string.Format( "MobileSetMediaStreamQualityReq:{0}, from: {1}", base.ToString(), _originatorIP );
        }
    }
}

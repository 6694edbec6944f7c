using System;
using System.Text;
using System.Net;

using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
    /// <summary>
    /// The body is IPv4 address (4) + port (2) + mode + capture + public flags + grabber GUID (16)
    /// = 25 bytes.
    /// </summary>
    public class MobileSetGrabberParamReq : NetMessage
    {
        private const int MIN_DATA_LENGTH = 25;

        private IPEndPoint _originatorIP = null;
        private eMode _mode = eMode.media;
        private bool _capture = false;
        private bool _public = false;
        private Guid _grabber = Guid.Empty;

        /// <summary>
        /// MobileSetGrabberParamReq constructor
        /// Mode is Command
        /// </summary>
        /// <param name="originatorType">Who is sender of this message: Server, Client or Grabber</param>
        /// <param name="originatorIP">Originator IP & Port</param>
        public MobileSetGrabberParamReq( eOriginatorType originatorType, IPEndPoint originatorIP, Guid grabber )
            : base( NetMessage.ID_MOBILE_SET_GRABBER_PARAM_REQ, originatorType )
        {            
            _originatorIP = originatorIP;
            _grabber = grabber;
            // The Command form leaves the capture and public flags false.
            _mode = eMode.command;
        }

        /// <summary>
        /// MobileSetGrabberParamReq constructor
        /// Mode is Media
        /// </summary>
        /// <param name="originatorType">Who is sender of this message: Server, Client or Grabber</param>
        /// <param name="originatorIP">Originator IP & Port</param>
        /// <param name="capture">On/Off capture of media flow from this grabber</param>
        /// <param name="publik">Do we make grabber public if it was private</param>
        public MobileSetGrabberParamReq( eOriginatorType originatorType, IPEndPoint originatorIP, Guid grabber, bool capture, bool publik )
            : base( NetMessage.ID_MOBILE_SET_GRABBER_PARAM_REQ, originatorType )
        {
            _originatorIP = originatorIP;
            _grabber = grabber;
            _mode = eMode.media;
            _capture = capture;
            _public = publik;
        }

        /// <summary>
        /// MobileSetGrabberParamReq constructor
        /// </summary>
        /// <param name="msg"></param>
        public MobileSetGrabberParamReq( byte[] msg )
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
                    // originator IP & port
                    UInt32 ip = BitConverter.ToUInt32( msg, index ); index += 4;
                    _originatorIP = new IPEndPoint( new IPAddress( ip ), BitConverter.ToUInt16( msg, index ) ); index += 2;
                    // mode, capture, public
                    _mode = (eMode)msg[index]; ++index;
                    _capture = ( msg[index] != 0 ); ++index;
                    _public = ( msg[index] != 0 ); ++index;
                    // grabber id
                    byte[] guid = new byte[16];
                    Util.CopyArray( msg, index, guid, 0, 16 ); index += 16;
                    _grabber = new Guid( guid );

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
            // 6 address and port bytes, 3 single-byte fields and a 16-byte GUID.
            byte[] ret = new byte[msg.Length + 6 + 1 + 1 + 1 + 16];
            int index = 0;            

            // copy message name and originator
            Util.CopyArray( msg, 0, ret, index, msg.Length ); index += msg.Length;
            // copy originator IP & port
            Util.CopyArray( _originatorIP.Address.GetAddressBytes(), 0, ret, index, 4 ); index += 4;
            // The port is written as a signed 16-bit value in machine byte order; ports above
            // 32767 keep the same bit pattern.
            Util.CopyArray( BitConverter.GetBytes( (Int16)_originatorIP.Port ), 0, ret, index, 2 ); index += 2;
            
            // copy mode
            ret[index] = (byte)_mode; ++index;
            // copy capture
            ret[index] = _capture ? (byte)1 : (byte)0; ++index;
            // copy public
            ret[index] = _public ? (byte)1 : (byte)0; ++index;
            
            // copy grabber id
            Util.CopyArray( _grabber.ToByteArray(), 0, ret, index, 16 ); index += 16;

            return ret;
        }

        public IPEndPoint OriginatorIP { get { return _originatorIP; } }
        public bool Capture { get { return _capture; } }
        public bool Public { get { return _public; } }
        public eMode Mode { get { return _mode; } }
        public Guid Grabber { get { return _grabber; } }

        public override string ToString()
        {
            return string.Format( "MobileSetGrabberParamReq:{0}; guid: {1}, mode: {2}", base.ToString(), _grabber.ToString().ToUpper(), _mode );
        }

    }

}

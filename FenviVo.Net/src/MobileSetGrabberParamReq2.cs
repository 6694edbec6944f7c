using System;
using System.Text;
using System.Net;

using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
    /// <summary>
    /// Same layout as MobileSetGrabberParamReq with one trailing audio flag byte, giving 26 body
    /// bytes. It has its own message type, so receivers can tell the two layouts apart.
    /// </summary>
    public class MobileSetGrabberParamReq2 : NetMessage
    {
        private const int MIN_DATA_LENGTH = 26;

        private IPEndPoint _originatorIP = null;
        private eMode _mode = eMode.media;
        private bool _capture = false;
        private bool _public = false;
        private Guid _grabber = Guid.Empty;
        // New in version 2. Audio may only be On if it was turn On in corresponding request (MsgAudioModifierReq)
        private bool _audio = false; 

        /// <summary>
        /// MobileSetGrabberParamReq2 constructor
        /// Mode is Command
        /// </summary>
        /// <param name="originatorType">Who is sender of this message: Server, Client or Grabber</param>
        /// <param name="originatorIP">Originator IP & Port</param>
        public MobileSetGrabberParamReq2( eOriginatorType originatorType, IPEndPoint originatorIP, Guid grabber )
            : base( NetMessage.ID_MOBILE_SET_GRABBER_PARAM_REQ2, originatorType )
        {            
            // The Command form leaves capture, public and audio all false.
            _originatorIP = originatorIP;
            _grabber = grabber;
            _mode = eMode.command;
        }

        /// <summary>
        /// MobileSetGrabberParamReq2 constructor
        /// Mode is Media
        /// </summary>
        /// <param name="originatorType">Who is sender of this message: Server, Client or Grabber</param>
        /// <param name="originatorIP">Originator IP & Port</param>
        /// <param name="capture">On/Off capture of media flow from this grabber</param>
        /// <param name="publik">Do we make grabber public if it was private</param>
        public MobileSetGrabberParamReq2( eOriginatorType originatorType, IPEndPoint originatorIP, Guid grabber, bool capture, bool publik, bool audio )
            : base( NetMessage.ID_MOBILE_SET_GRABBER_PARAM_REQ2, originatorType )
        {
            _originatorIP = originatorIP;
            _grabber = grabber;
            _mode = eMode.media;
            _capture = capture;
            _public = publik;
            _audio = audio; // New in version 2. Audio may only be On if it was turn On in corresponding request (MsgAudioModifierReq)
        }

        /// <summary>
        /// MobileSetGrabberParamReq2 constructor
        /// </summary>
        /// <param name="msg"></param>
        public MobileSetGrabberParamReq2( byte[] msg )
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
                    // New in version 2
                    _audio = ( msg[index] != 0 ); ++index;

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
            // The same 25 bytes as version 1, plus 1 for the audio flag.
            byte[] ret = new byte[msg.Length + 6 + 1 + 1 + 1 + 16 + 1];
            int index = 0;            

            // copy message name and originator
            Util.CopyArray( msg, 0, ret, index, msg.Length ); index += msg.Length;
            // copy originator IP & port
            Util.CopyArray( _originatorIP.Address.GetAddressBytes(), 0, ret, index, 4 ); index += 4;
            Util.CopyArray( BitConverter.GetBytes( (Int16)_originatorIP.Port ), 0, ret, index, 2 ); index += 2;
            
            // copy mode
            ret[index] = (byte)_mode; ++index;
            // copy capture
            ret[index] = _capture ? (byte)1 : (byte)0; ++index;
            // copy public
            ret[index] = _public ? (byte)1 : (byte)0; ++index;
            
            // copy grabber id
            Util.CopyArray( _grabber.ToByteArray(), 0, ret, index, 16 ); index += 16;

            // New in version 2. Audio may only be On if it was turn On in corresponding request (MsgAudioModifierReq)
            ret[index] = _audio ? (byte)1 : (byte)0; 
            ++index;

            return ret;
        }

        public IPEndPoint OriginatorIP { get { return _originatorIP; } }
        public bool Capture { get { return _capture; } }
        public bool Public { get { return _public; } }
        public bool AudioOn { get { return _audio; } } // New in version 2. Audio may only be On if it was turn On in corresponding request (MsgAudioModifierReq)
        public eMode Mode { get { return _mode; } }
        public Guid Grabber { get { return _grabber; } }

        public override string ToString()
        {
            return string.Format( "MobileSetGrabberParamReq2:{0}; guid: {1}, mode: {2}", base.ToString(), _grabber.ToString().ToUpper(), _mode );
        }

    }

}

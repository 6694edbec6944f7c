using System;
using System.Text;

using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
    /// <summary>
    /// The body is grabber GUID (16) + state byte + length-prefixed UTF-8 error text; the minimum
    /// of 18 is reached when the text is empty.
    /// </summary>
    public class MobileSetGrabberParamResp : NetMessage
    {
        private const int MIN_DATA_LENGTH = 18;

        private Guid _grabber = Guid.Empty;
        private eGrabberState _state = eGrabberState.error;
        private String _errorDescription = "";

        /// <summary>
        /// MobileSetGrabberParamResp constructor
        /// </summary>
        /// <param name="originatorType">Who is sender of this message: Server, Client or Grabber</param>
        /// <param name="grabber">GUID of grabber which send request</param>
        /// <param name="errorDescription">Description of error. Can be empty.</param>
        public MobileSetGrabberParamResp( eOriginatorType originatorType, Guid grabber, eGrabberState state, String errorDescription )
            : base( NetMessage.ID_MOBILE_SET_GRABBER_PARAM_RESP, originatorType )
        {
            _grabber = grabber;
            _state = state;
            _errorDescription = errorDescription;
        }

        /// <summary>
        /// MobileSetGrabberParamResp constructor without error description
        /// </summary>
        /// <param name="originatorType">Who is sender of this message: Server, Client or Grabber</param>
        /// <param name="grabber">GUID of grabber which send request</param>
        public MobileSetGrabberParamResp( eOriginatorType originatorType, Guid grabber, eGrabberState state )
            : base( NetMessage.ID_MOBILE_SET_GRABBER_PARAM_RESP, originatorType )
        {
            // Without a description the field is still written, as a zero length byte.
            _grabber = grabber;
            _state = state;
        }

        /// <summary>
        /// MobileSetGrabberParamResp constructor
        /// </summary>
        /// <param name="msg"></param>
        public MobileSetGrabberParamResp( byte[] msg )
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
                    // grabber id
                    byte[] guid = new byte[16];
                    Util.CopyArray( msg, index, guid, 0, 16 ); index += 16;
                    _grabber = new Guid( guid );
                    // response status
                    _state = (eGrabberState)msg[index]; ++index;
                    // error description; GetString throws if its length runs past the buffer
                    int len = msg[index]; ++index;
                    _errorDescription = System.Text.Encoding.UTF8.GetString( msg, index, len );
                    index += len;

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
            // The length byte is always present, even for an empty description.
            byte[] ret = new byte[msg.Length + 16 + 1 + 1 + Math.Min(byte.MaxValue, System.Text.Encoding.UTF8.GetByteCount(_errorDescription))];
        	int index = 0;

            // copy message name and originator
            Util.CopyArray( msg, 0, ret, index, msg.Length ); index += msg.Length;
            
            // copy grabber id
            Util.CopyArray( _grabber.ToByteArray(), 0, ret, index, 16 ); index += 16;
            
            // copy response status
            ret[index] = (byte)_state; ++index;

            // and, finally, error description: its length is one byte, so at most its first 255 bytes
            ret[index] = (byte)Math.Min( byte.MaxValue, System.Text.Encoding.UTF8.GetByteCount( _errorDescription ) ); ++index;
            Util.CopyArray( System.Text.Encoding.UTF8.GetBytes( _errorDescription ), 0, ret, index, Math.Min(byte.MaxValue, System.Text.Encoding.UTF8.GetByteCount(_errorDescription)) );
            index += System.Text.Encoding.UTF8.GetByteCount( _errorDescription );
                                    
            return ret;
        }

        public String ErrorDescription { get { return _errorDescription; } }
        public eGrabberState State { get { return _state; } }
        public Guid Grabber { get { return _grabber; } }

        public override string ToString()
        {
            string descr = "MobileSetGrabberParamResp:{0};grabber={1};state={2};error={3}";

            object[] o = new object[4] { base.ToString(), _grabber, SystemDefinitions.GrabberStateToString( _state ), _errorDescription };

            return string.Format( descr, o );
        }
    }
}

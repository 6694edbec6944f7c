/*
 * Answers a registration request with an account status and an optional error text. After the base
 * header, Serialize writes one status byte. Only when the text is non-empty does it add a one-byte
 * UTF-8 byte count and the text bytes. DeSerialize reads the status, and reads the text only if
 * bytes remain. The byte-array constructor parses with v1 and records the result in _isValid.
 */
using System;
using System.Text;

using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
    public class MobileRegistrationResp : NetMessage
    {
        /// <summary>
        /// Stays at sUnknown until a constructor sets it or it is parsed.
        /// </summary>
        private eUserAccountStatus _userAccountStatus = eUserAccountStatus.sUnknown;
        private String _errorDescription = "";
        
        /// <summary>
        /// MobileRegistrationResp constructor
        /// </summary>
        /// <param name="originatorType">Who is sender of this message: Server, Client or Grabber</param>
        public MobileRegistrationResp(eOriginatorType originatorType, eUserAccountStatus userAccountStatus, String errorDescription )
            : base( NetMessage.ID_MOBILE_REGISTRATION_RESP, originatorType )
        {            
            _userAccountStatus = userAccountStatus;
            _errorDescription = errorDescription;
        }

        /// <summary>
        /// Leaves the error text at its empty default, so Serialize writes only the status byte.
        /// </summary>
        public MobileRegistrationResp( eOriginatorType originatorType, eUserAccountStatus userAccountStatus )
            : base( NetMessage.ID_MOBILE_REGISTRATION_RESP, originatorType )
        {            
            _userAccountStatus = userAccountStatus;
        }

        /// <summary>
        /// MobileRegistrationResp constructor
        /// </summary>
        /// <param name="msg"></param>
        public MobileRegistrationResp( byte[] msg )
        {
            DeSerialize( eSerializationVersion.v1, msg );
        }

        protected override int DeSerialize( eSerializationVersion version, byte[] msg )
        {
            int index = base.DeSerialize( version, msg );

            try
            {
                // Only the status byte is required after the header.
                if ( index > 0 && msg.Length - index > 0 )
                {
                    _userAccountStatus = (eUserAccountStatus)msg[index];
                    ++index;

                    // The text is optional: a body holding just the status byte leaves
                    // _errorDescription empty.
                    if ( msg.Length > index )
                    {
                        int len = msg[index];
                        ++index;
                        // GetString throws if len runs past the buffer, and the catch then returns
                        // -1.
                        _errorDescription = System.Text.Encoding.UTF8.GetString( msg, index, len );
                        index += len;
                    }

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

            // Header + status byte, plus a length byte and the text bytes only when the text is
            // non-empty. For example, "Bad login" (9 bytes) gives header + 1 + 1 + 9.
            byte[] ret = new byte[msg.Length + 1 + (_errorDescription.Length > 0 ? System.Text.Encoding.UTF8.GetByteCount( _errorDescription ) + 1 : 0)];
        	int index = 0;
            byte[] arr = null;

            Util.CopyArray( msg, 0, ret, index, msg.Length ); index += msg.Length;

            ret[index] = (byte)_userAccountStatus;
            ++index;

            if ( _errorDescription.Length > 0 )
            {
                // The count is one byte, read back as 0..255.
                ret[index] = (byte)System.Text.Encoding.UTF8.GetBytes( _errorDescription ).Length;
                ++index;
                arr = System.Text.Encoding.UTF8.GetBytes( _errorDescription );
                Util.CopyArray( arr, 0, ret, index, arr.Length ); index += arr.Length;
            }

            return ret;
        }

        public eUserAccountStatus AccountStatus { get { return _userAccountStatus; } }
        public String ErrorDescription { get { return _errorDescription; } }

        public override string ToString()
        {
            return string.Format( "MobileRegistrationResp:{0}; result: {1}; descr: {2}", base.ToString(), _userAccountStatus, _errorDescription );
        }
    }
}

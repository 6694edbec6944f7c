/*
 * Carries a mobile device's login, password and IMEI as a network message. After the base header,
 * Serialize writes each string as a one-byte UTF-8 byte count followed by its bytes, in the order
 * login, password, IMEI. DeSerialize reads them back in the same order and accepts a body that
 * stops after the password, leaving the IMEI empty. ToString masks the password.
 */
using System;
using System.Text;

using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
    public class MobileRegistrationReq : NetMessage
    {
        private String _login = "";
        private String _password = "";
        private String _imei = "";

        /// <summary>
        /// MobileRegistrationReq constructor
        /// </summary>
        /// <param name="originatorType">Who is sender of this message: Server, Client or Grabber</param>
        /// <param name="login">login</param>
        /// <param name="password">password</param>
        /// <param name="imei">IMEI of mobile device</param>
        public MobileRegistrationReq( eOriginatorType originatorType, String login, String password, String imei )
            : base( NetMessage.ID_MOBILE_REGISTRATION_REQ, originatorType )
        {
            _login = login;
            _password = password;
            _imei = imei;
        }

        /// <summary>
        /// MobileRegistrationReq constructor
        /// </summary>
        /// <param name="msg"></param>
        public MobileRegistrationReq( byte[] msg )
        {
            DeSerialize( eSerializationVersion.v1, msg );
        }

        protected override int DeSerialize( eSerializationVersion version, byte[] msg )
        {
            int index = base.DeSerialize( version, msg );

            try
            {
                // At least 4 bytes must follow the header. Three empty strings make only 3 bytes
                // and are rejected, while login "a" with empty password and IMEI makes 4 and
                // passes.
                if ( index > 0 && msg.Length - index > 3 )
                {
                    int loginLen = msg[index];
                    ++index;
                    // GetString throws when loginLen runs past the buffer, and the catch below
                    // then yields -1.
                    _login = System.Text.Encoding.UTF8.GetString( msg, index, loginLen );
                    index += loginLen;

                    int passwordLen = msg[index];
                    ++index;
                    _password = System.Text.Encoding.UTF8.GetString( msg, index, passwordLen );
                    index += passwordLen;

                    // The IMEI is optional on input: with no bytes left after the password, _imei
                    // keeps its empty default.
                    if ( index < msg.Length )
                    {
                        int imeiLen = msg[index];
                        ++index;
                        _imei = System.Text.Encoding.UTF8.GetString( msg, index, imeiLen );
                        index += imeiLen;
                    }                    

                    // Returns the offset just past the last string read.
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

		    // 1 byte field size + 3 bytes: login, password and imei
            byte[] ret = new byte[msg.Length + 3 + System.Text.Encoding.UTF8.GetByteCount( _login + _password + _imei )];
        	int index = 0;
            byte[] arr = null;
            Util.CopyArray( msg, 0, ret, index, msg.Length ); index += msg.Length;

		    // Each length goes into a single byte, matching the reader's one-byte count.
		    ret[index] = (byte)System.Text.Encoding.UTF8.GetBytes( _login ).Length;
            ++index;
            arr = System.Text.Encoding.UTF8.GetBytes( _login );
            Util.CopyArray( arr, 0, ret, index, arr.Length ); index += arr.Length;

            ret[index] = (byte)System.Text.Encoding.UTF8.GetBytes( _password ).Length;
            ++index;
            arr = System.Text.Encoding.UTF8.GetBytes( _password );
            Util.CopyArray( arr, 0, ret, index, arr.Length ); index += arr.Length;

            ret[index] = (byte)System.Text.Encoding.UTF8.GetBytes( _imei ).Length;
            ++index;
            arr = System.Text.Encoding.UTF8.GetBytes( _imei );
            Util.CopyArray( arr, 0, ret, index, arr.Length ); index += arr.Length;

            return ret;
        }

        public String Login { get { return _login; } }
        public String Password { get { return _password; } }
        public String IMEI { get { return _imei; } }

        public override string ToString()
        {
            string descr = "MobileRegistrationReq:{0}; login: {1}; password: {2}; imei: {3}";

            // The password is replaced by "***", so text from ToString does not contain it.
            object[] o = new object[4] { base.ToString(), _login, "***", _imei };

            return string.Format( descr, o );
        }
    }
}

using System;
using System.Text;

using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
    /// <summary>
    /// Message that serves as response from the server to the mobile application's MobileAuthenticationReq message.
    /// </summary>
    public class MobileAuthenticationResp : NetMessage
    {
        #region members
        /// <summary>
        /// Before a result is set or parsed, the default is AccessDenied.
        /// </summary>
        private eAuthenticationResult _authResult = eAuthenticationResult.rAccessDenied;
        private string _errorDescription = "";
        #endregion

        #region constructors     
        /// <summary>
        /// Message that serves as response from the server to the mobile application's MobileAuthenticationReq message.
        /// </summary>    
        /// <param name="originatorType">Identifies originator's type.</param>
        /// <param name="authResult">Result of client request for user's credentials on server side.</param>
        /// <param name="errorDescription">If error, have to specify error's description.</param>
        public MobileAuthenticationResp(eOriginatorType originatorType, eAuthenticationResult authResult, string errorDescription)
            : base(NetMessage.ID_MOBILE_AUTHENTICATION_RESP, originatorType)
        {
            _authResult = authResult;
            _errorDescription = errorDescription;
        }
        /// <summary>
        /// Message that serves as response from the server to the mobile application's MobileAuthenticationReq message.
        /// </summary>    
        /// <param name="authResult">Result of client request for user's credentials on server side.</param>
        /// <param name="originatorType">Identifies originator's type.</param>
        public MobileAuthenticationResp(eOriginatorType originatorType, eAuthenticationResult authResult)
            : base(NetMessage.ID_MOBILE_AUTHENTICATION_RESP, originatorType)
        {
            _authResult = authResult;
        }
        /// <summary>
        /// Message that serves as response from the server to the mobile application's MobileAuthenticationReq message.
        /// </summary> 
        /// <param name="msg">The buffer message.</param>
        public MobileAuthenticationResp(byte[] msg)
        {
            this.DeSerialize(eSerializationVersion.v1, msg);
        }
        #endregion

        #region public methods
        /// <summary>
        /// DeSerializing the buffer message.
        /// </summary>
        /// <param name="version">The version of the serialization implementation.</param>
        /// <param name="msg">The buffer message.</param>
        /// <returns>Returns the index of the buffer message from which parsing should continue, -1 if the deserialization failed.</returns>
        protected override int DeSerialize(eSerializationVersion version, byte[] msg)
        {
            int offset = base.DeSerialize(version, msg);
            try
            {
                // At least the result byte must follow the header; the error description is
                // optional.
                if (offset > 0 && msg.Length - offset > 0)
                {
                    // The result is one byte, so eAuthenticationResult values must fit in 0..255.
                    _authResult = (eAuthenticationResult)msg[offset];
                    offset++;
                    // Any byte after the result is read as the length of the error description.
                    if (msg.Length > offset)
                    {
                        // A length byte that points past the end throws, which is caught below and
                        // gives -1.
                        int length = msg[offset];
                        offset++;
                        _errorDescription = Encoding.UTF8.GetString(msg, offset, length);
                        offset += length;
                    }
                    _isValid = true;
                    return offset;
                }
            }
            catch (Exception ex)
            {
                // On failure _isValid stays unset and the caller gets -1.
                Console.WriteLine("### " + ex.Message);
            }
            return -1;
        }

        /// <summary>
        /// Serialize the specified version.
        /// </summary>
        /// <param name="version">The version.</param>
        /// <returns>Returns null if serialization failed.</returns>
        public override byte[] Serialize(eSerializationVersion version)
        {
            byte[] header = base.Serialize(version);

            // The description and its length byte are written only when it is non-empty. For
            // example, "bad" gives the header plus 1 + 1 + 3 bytes, and an empty description gives
            // the header plus 1.
            byte[] msg = new byte[header.Length + 1 + (_errorDescription.Length > 0 ? Math.Min(byte.MaxValue, Encoding.UTF8.GetByteCount(_errorDescription)) + 1 : 0)];
            byte[] tempMsg = null;
            int offset = 0;
            Util.CopyArray(header, 0, msg, offset, header.Length);
            offset += header.Length;
            msg[offset] = (byte)_authResult;
            offset++;
            // Because an empty description is left out entirely, the reader sees no trailing byte
            // and keeps the empty default.
            if (_errorDescription.Length > 0)
            {
                // Errordescr; the length is one byte, so at most its first 255 bytes are sent.
                msg[offset] = (byte)Math.Min(byte.MaxValue, Encoding.UTF8.GetBytes(_errorDescription).Length);
                offset++;
                tempMsg = Encoding.UTF8.GetBytes(_errorDescription);
                Util.CopyArray(tempMsg, 0, msg, offset, Math.Min(byte.MaxValue, tempMsg.Length));
                offset += tempMsg.Length;
            }

            return msg;
        }

        /// <summary>
        /// toString.
        /// </summary>
        /// <returns>A string.</returns>
        public override string ToString()
        {
            // The error description is written to the log as it is.
            return string.Format("MobileAuthenticationResp:{0}; result: {1}; descr: {2}", base.ToString(), _authResult, _errorDescription);
        }
        #endregion

        #region properties
        /// <summary>
        /// Description in case of failure.
        /// </summary>
        public string ErrorDescription
        {
            get
            {
                return _errorDescription;
            }
        }
        /// <summary>
        /// Auth result.
        /// </summary>
        public eAuthenticationResult AuthResult
        {
            get { return _authResult; }
        }
        #endregion
    }
}

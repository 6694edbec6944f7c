using System;
using System.Text;

using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
    /// <summary>
    /// Request message that is sent by the mobile client in order to authenticate with the server.
    /// </summary>    
    public class MobileAuthenticationReq : NetMessage
    {
        #region members 
        private string _login = "";
        private string _password = "";
        private string _imei = "";
        #endregion

        #region constructors
        /// <summary>
        /// Request message that is sent by the mobile client in order to authenticate with the server.
        /// </summary>    
        /// <param name="originatorType">The type of the originator.</param>
        /// <param name="login">The login.</param>
        /// <param name="password">The password.</param>
        /// <param name="imei">The imei of the mobile phone. May be an empty string, as it isn't taken into account from the server side.</param>
        public MobileAuthenticationReq(eOriginatorType originatorType, string login, string password, string imei)
            : base(NetMessage.ID_MOBILE_AUTHENTICATION_REQ, originatorType)
        {
            _login = login;
            _password = password;
            _imei = imei;
        }
        /// <summary>
        /// Request message that is sent by the mobile client in order to authenticate with the server.
        /// </summary>
        /// <param name="msg">The buffer message.</param>
        public MobileAuthenticationReq(byte[] msg)
        {
            this.DeSerialize(eSerializationVersion.v1, msg);
        }
        #endregion

        #region methods
        /// <summary>
        /// DeSerializing the buffer message.
        /// </summary>
        /// <param name="version">The version of the serialization implementation.</param>
        /// <param name="msg">The buffer message.</param>
        /// <returns>Returns the index of the buffer message from which parsing should continue, -1 if the deserialization failed.</returns>
        protected override int DeSerialize(eSerializationVersion version, byte[] msg)
        {
            // The base class parses the header first and returns where the body starts; zero or
            // less means the header failed and the body is not read.
            int offset = base.DeSerialize(version, msg);
            try
            {
                // More than two bytes must remain, enough for the login and password length bytes
                // plus at least one content byte. Two empty strings with no imei, exactly two
                // bytes, fail this check.
                if (offset > 0 && msg.Length - offset > 2)
                {
                    // Each string is one length byte followed by that many UTF-8 bytes, so a field
                    // holds at most 255 bytes.
                    int len = msg[offset];
                    offset++;
                    _login = Encoding.UTF8.GetString(msg, offset, len);
                    offset += len;
                    len = msg[offset];
                    offset++;
                    _password = Encoding.UTF8.GetString(msg, offset, len);
                    offset += len;
                    // The imei is optional on read, so a buffer that ends after the password still
                    // parses, leaving the imei empty.
                    if (offset < msg.Length)
                    {
                        len = msg[offset];
                        offset++;
                        _imei = Encoding.UTF8.GetString(msg, offset, len);
                        offset += len;
                    }
                    _isValid = true;
                    return offset;
                }
            }
            catch (Exception ex)
            {
                // A length byte that points past the end of the buffer throws here; the message
                // stays invalid and -1 is returned.
                Console.WriteLine("### " + ex.Message);
            }
            return -1;
        }
        /// <summary>
        /// Serialize the message.
        /// </summary>
        /// <param name="version">The version of the serialization implementation.</param>
        /// <returns>Returns null if serialization failed.</returns>
        public override byte[] Serialize(eSerializationVersion version)
        {
            byte[] header = base.Serialize(version);

            // Three length bytes plus the UTF-8 bytes of all three strings. For example, login
            // "ab", password "xyz" and an empty imei give the header plus 3 + 5 = 8 bytes.
            byte[] msg = new byte[header.Length + 3 + Encoding.UTF8.GetByteCount(_login + _password + _imei)];
            byte[] tempMsg = null;
            int offset = 0;
            Util.CopyArray(header, 0, msg, offset, header.Length);
            offset += header.Length;
            // login
            msg[offset] = (byte)Encoding.UTF8.GetBytes(_login).Length;
            offset++;
            tempMsg = Encoding.UTF8.GetBytes(_login);
            Util.CopyArray(tempMsg, 0, msg, offset, tempMsg.Length);
            offset += tempMsg.Length;
            // password
            msg[offset] = (byte)Encoding.UTF8.GetBytes(_password).Length;
            offset++;
            tempMsg = Encoding.UTF8.GetBytes(_password);
            Util.CopyArray(tempMsg, 0, msg, offset, tempMsg.Length);
            offset += tempMsg.Length;
            // imei
            msg[offset] = (byte)Encoding.UTF8.GetBytes(_imei).Length;
            offset++;
            tempMsg = Encoding.UTF8.GetBytes(_imei);
            Util.CopyArray(tempMsg, 0, msg, offset, tempMsg.Length);
            offset += tempMsg.Length;

            return msg;
        }
        #endregion

        #region properties
        /// <summary>
        /// Gets the login.
        /// </summary>
        public string Login
        {
            get
            {
                return _login;
            }
        }
        /// <summary>
        /// Gets the password.
        /// </summary>
        public string Password
        {
            get
            {
                return _password;
            }
        }
        /// <summary>
        /// Gets the imei.
        /// </summary>
        public string IMEI
        {
            get
            {
                return _imei;
            }
        }
        #endregion

        #region ToString
        /// <summary>
        /// toString.
        /// </summary>
        /// <returns>A string.</returns>
        public override string ToString()
        {
            // The password is shown as a mask so that it is not written to logs.
            return string.Format("MobileAuthenticationReq:{0}; login: {1}; password: {2}; imei: {3}", base.ToString(), _login, "****", _imei);
        }
        #endregion
    }
}

using System;
using System.Text;

using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
    /// <summary>
    /// Message that serves as response from the server to the mobile application's MobileGrabberActivationReq message.
    /// </summary>    
    public partial class MobileGrabberActivationResp : NetMessage
    {
        #region members
        /// <summary>
        /// Eighteen fixed bytes: sixteen for the Guid, one for the state and one for the error
        /// length. The error text is added on top of these.
        /// </summary>
        private const int MIN_DATA_LENGTH = 16 + 2; //Guid + State + Error length
        private Guid _grabber = Guid.Empty;
        /// <summary>
        /// Before a state is set, the default is idle.
        /// </summary>
        private eGrabberState _state = eGrabberState.idle;
        private string _errorDescription = "";
        #endregion

        #region constructors
        /// <summary>
        /// Message that serves as response from the server to the mobile application's MobileGrabberActivationReq message.
        /// </summary>    
        /// <param name="originatorType">The type of the originator.</param>
        /// <param name="grabber">The grabber.</param>
        /// <param name="state">The state.</param>
        /// <param name="errorDescription">The error description.</param>
        public MobileGrabberActivationResp(eOriginatorType originatorType, Guid grabber, eGrabberState state, string errorDescription)
            : base(NetMessage.ID_MOBILE_GRABBER_ACTIVATION_RESP, originatorType)
        {
            _grabber = grabber;
            _state = state;
            _errorDescription = errorDescription;
        }
        /// <summary>
        /// Message that serves as response from the server to the mobile application's MobileGrabberActivationReq message.
        /// </summary>    
        /// <param name="originatorType">The type of the originator.</param>
        /// <param name="grabber">The grabber.</param>
        /// <param name="state">The state.</param>
        public MobileGrabberActivationResp(eOriginatorType originatorType, Guid grabber, eGrabberState state)
            : base(NetMessage.ID_MOBILE_GRABBER_ACTIVATION_RESP, originatorType)
        {
            _grabber = grabber;
            _state = state;
        }
        /// <summary>
        /// Message that serves as response from the server to the mobile application's MobileGrabberActivationReq message.
        /// </summary> 
        /// <param name="msg">The buffer message.</param>
        public MobileGrabberActivationResp(byte[] msg)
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
            int offset = base.DeSerialize(version, msg);
            try
            {
                if (offset > 0 && msg.Length - offset >= MIN_DATA_LENGTH)
                {
                    byte[] guid = new byte[16];
                    Util.CopyArray(msg, offset, guid, 0, 16);
                    _grabber = new Guid(guid);
                    offset += 16;
                    _state = (eGrabberState)msg[offset];
                    offset++;
                    int len = msg[offset];
                    offset++;
                    // GetString throws if the length runs past the buffer, and the catch then
                    // returns -1.
                    _errorDescription = Encoding.UTF8.GetString(msg, offset, len);
                    offset += len;
                    _isValid = true;
                    return offset;
                }
            }
            catch (Exception ex)
            {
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

            // Unlike MobileAuthenticationResp, the error length byte is always written, even when
            // the description is empty. For example, "x" gives the header plus 19 bytes, and an
            // empty description gives the header plus 18.
            byte[] msg = new byte[header.Length + MIN_DATA_LENGTH + Math.Min(byte.MaxValue, Encoding.UTF8.GetByteCount(_errorDescription))];
            int offset = 0;
            Util.CopyArray(header, 0, msg, offset, header.Length);
            offset += header.Length;
            // Guid
            Util.CopyArray(_grabber.ToByteArray(), 0, msg, offset, 16);
            offset += 16;
            // state
            msg[offset] = (byte)_state;
            offset++;
            // Errordescr; the length is one byte, so at most its first 255 bytes are sent.
            msg[offset] = (byte)Math.Min(byte.MaxValue, Encoding.UTF8.GetByteCount(_errorDescription));
            offset++;
            // A null description throws in GetByteCount, so the two-argument constructor relies on
            // the empty default.
            Util.CopyArray(Encoding.UTF8.GetBytes(_errorDescription), 0, msg, offset, Math.Min(byte.MaxValue, Encoding.UTF8.GetByteCount(_errorDescription)));
            offset += Encoding.UTF8.GetByteCount(_errorDescription);

            return msg;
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
        /// Grabber state after the requested operation performed.
        /// Should be eGrabberState.Active if succeeded.
        /// </summary>
        public eGrabberState State
        {
            get
            {
                return _state;
            }
        }
        /// <summary>
        /// The grabber.
        /// </summary>
        public Guid Grabber
        {
            get
            {
                return _grabber;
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
            // The state is written out through SystemDefinitions rather than as the raw enum
            // value.
            return string.Format("MobileGrabberActivationResp:{0};grabber={1};state={2};error={3}",
                base.ToString(), _grabber, SystemDefinitions.GrabberStateToString(_state), _errorDescription);
        }
        #endregion
    }
}

using System;

using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
    /// <summary>
    /// Message that serves as a notification to the mobile application about a change in grabber status.
    /// </summary>    
    public class MobileGrabberStatusChangedNotif : NetMessage
    {
        #region members
        /// <summary>
        /// The status is null until it is set or parsed; Serialize needs it to be set.
        /// </summary>
        private GrabberStatus _status = null;
        private bool _removed = false;
        #endregion

        #region constructors
        /// <summary>
        /// Message that serves as a notification to the mobile application about a change in grabber status.
        /// </summary>    
        /// <param name="originatorType">The type of the originator.</param>
        /// <param name="status">The status.</param>
        public MobileGrabberStatusChangedNotif(eOriginatorType originatorType, GrabberStatus status)
            : base(NetMessage.ID_MOBILE_GRABBER_STATUS_CHANGED_NOTIF, originatorType)
        {
            _status = status;
        }
        /// <summary>
        /// Message that serves as a notification to the mobile application about a change in grabber status.
        /// </summary>    
        /// <param name="originatorType">The type of the originator.</param>
        /// <param name="status">The status.</param>
        /// <param name="removed">set to true if the grabber was removed from the server</param>
        public MobileGrabberStatusChangedNotif(eOriginatorType originatorType, GrabberStatus status, bool removed)
            : base(NetMessage.ID_MOBILE_GRABBER_STATUS_CHANGED_NOTIF, originatorType)
        {
            _status = status;
            _removed = removed;
        }
        /// <summary>
        /// Message that serves as a notification to the mobile application about a change in grabber status.
        /// </summary> 
        /// <param name="msg">The buffer message.</param>
        public MobileGrabberStatusChangedNotif(byte[] msg)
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
                // More than two bytes must follow the header: the removed flag and at least part
                // of a status. GrabberStatus then checks its own length.
                if (offset > 0 && msg.Length - offset > 2)
                {
                    // Any non-zero byte counts as removed.
                    _removed = msg[offset] == 0 ? false : true;
                    offset++;
                    _status = new GrabberStatus();
                    // GrabberStatus returns the next offset, or a negative value when it fails,
                    // and that decides whether the message is valid.
                    offset = _status.DeSerialize(version, msg, offset);
                    _isValid = offset > 0 ? true : false;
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
            // Serialize throws if the status is null.
            byte[] status = _status.Serialize(version);

            // The layout is one removed-flag byte followed by the serialized status.
            byte[] msg = new byte[header.Length + 1 + status.Length];
            int offset = 0;
            Util.CopyArray(header, 0, msg, offset, header.Length);
            offset += header.Length;
            // The flag comes before the status, which matches the order DeSerialize reads them in.
            msg[offset] = _removed ? (byte)1 : (byte)0;
            offset += 1;
            Util.CopyArray(status, 0, msg, offset, status.Length);
            offset += status.Length;

            return msg;
        }
        #endregion

        #region properties
        /// <summary>
        /// Status.
        /// </summary>
        public GrabberStatus GrabberStatus
        {
            get { return _status; }
        }
        /// <summary>
        /// set to true if the grabber was removed from the server
        /// </summary>
        public bool Removed
        {
            get { return _removed; }
        }
        #endregion

        #region ToString
        /// <summary>
        /// toString.
        /// </summary>
        /// <returns>A string.</returns>
        public override string ToString()
        {
            // The status is logged through its own ToString.
            return string.Format("MobileGrabberStatusChangedNotif:{0}; status: {1}, removed: {2}",
                base.ToString(), _status, _removed);
        }
        #endregion
    }
}

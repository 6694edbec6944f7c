using System;
using System.Collections;

using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
    /// <summary>
    /// Message that serves as response from the server to the mobile application's MobileGrabberStatusReq message.
    /// </summary>    
    public class MobileGrabberStatusResp : NetMessage
    {
        #region members
        /// <summary>
        /// Every element is a GrabberStatus. Parsed entries are appended to this list, so a second
        /// deserialize would add duplicates.
        /// </summary>
        private ArrayList _status = new ArrayList();
        #endregion

        #region constructors
        /// <summary>
        /// Message that serves as response from the server to the mobile application's MobileGrabberStatusReq message.
        /// </summary>    
        /// <param name="originatorType">The type of the originator.</param>
        /// <param name="status">The status.</param>
        public MobileGrabberStatusResp(eOriginatorType originatorType, ArrayList status)
            : base(NetMessage.ID_MOBILE_GRABBER_STATUS_RESP, originatorType)
        {
            _status = status;
        }
        /// <summary>
        /// Message that serves as response from the server to the mobile application's MobileGrabberStatusReq message.
        /// </summary> 
        /// <param name="msg">The buffer message.</param>
        public MobileGrabberStatusResp(byte[] msg)
        {
            this.DeSerialize(eSerializationVersion.v2, msg);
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
                // The body needs only the two-byte count, so an empty list is valid.
                if (offset > 0 && msg.Length - offset >= 2)
                {
                    // The count is an unsigned 16-bit value in host byte order.
                    int nItems = BitConverter.ToUInt16(msg, offset);
                    offset += 2;
                    for (int i = 0; i < nItems; i++)
                    {
                        GrabberStatus gs = new GrabberStatus();
                        offset = gs.DeSerialize(version, msg, offset);
                        // Parsing stops at the first status that fails, and the negative offset
                        // then marks the whole message invalid.
                        if (offset < 0)
                        {
                            break;
                        }
                        _status.Add(gs);
                    }
                    // With zero items the offset stays just past the count, so the message is
                    // valid.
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

            int sumLength = 0;
            ArrayList msgs = new ArrayList();
            // Each element must be a GrabberStatus, or the foreach cast throws.
            foreach (GrabberStatus gs in _status)
            {
                byte[] statusMsg = gs.Serialize(version);
                msgs.Add(statusMsg);
                sumLength += statusMsg.Length;
            }

            // The total size is the header, a two-byte count and each status's own length. For
            // example, three statuses of 40 bytes give the header plus 122 bytes.
            byte[] msg = new byte[header.Length + 2 + sumLength];
            int offset = 0;
            Util.CopyArray(header, 0, msg, offset, header.Length);
            offset += header.Length;
            // Amount of status
            Util.CopyArray(BitConverter.GetBytes((UInt16)msgs.Count), 0, msg, offset, 2);
            offset += 2;
            // Status
            foreach (byte[] m in msgs)
            {
                Util.CopyArray(m, 0, msg, offset, m.Length);
                offset += m.Length;
            }

            return msg;
        }
        #endregion

        #region properties
        /// <summary>
        /// Grabber's stati.
        /// </summary>
        public ArrayList GrabberStatus
        {
            get
            {
                return _status;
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
            // Only the number of statuses is logged.
            return string.Format("MobileGrabberStatusResp:{0}; status: {1}", base.ToString(), _status.Count);
        }
        #endregion
    }
}

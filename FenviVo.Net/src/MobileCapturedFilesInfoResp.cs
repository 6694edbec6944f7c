using System;
using System.Text;
using System.Collections;

using FenviVo.Common;
using FenviVo.Generic;


namespace FenviVo.Net
{
    /// <summary>
    /// Message that serves as response from the server to the mobile application's MobileCapturedFilesInfoReq message.
    /// </summary>
    public class MobileCapturedFilesInfoResp : NetMessage
    {
        #region members
        /// <summary>
        /// The device defaults to an empty GrabberStatus. DeSerialize reads into it, and its
        /// MinSerializedLength sets the minimum body size.
        /// </summary>
        private GrabberStatus _device = new GrabberStatus();
        private ArrayList _info = new ArrayList();
        #endregion

        #region constructors
        /// <summary>
        /// Message that serves as response from the server to the mobile application's MobileCapturedFilesInfoReq message.
        /// </summary>    
        /// <param name="originatorType">The type of the originator.</param>
        /// <param name="device">The device GrabberStatus</param>
        /// <param name="info">The info.</param>
        public MobileCapturedFilesInfoResp(eOriginatorType originatorType, GrabberStatus device, ArrayList info)
            : base(NetMessage.ID_MOBILE_CAPTURED_FILES_INFO_RESP, originatorType)
        {
            _device = device;
            _info = info;
        }
        /// <summary>
        /// Message that serves as response from the server to the mobile application's MobileCapturedFilesInfoReq message.
        /// </summary> 
        /// <param name="msg">The buffer message.</param>
        public MobileCapturedFilesInfoResp(byte[] msg)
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
                // The minimum body is a two-byte item count plus a device status of minimum
                // length, which fits a response with zero capture items.
                if (offset > 0 && msg.Length - offset >= _device.MinSerializedLength + 2)
                {
                    // The count is an unsigned 16-bit value in host byte order, so it can be up to
                    // 65535.
                    int nItems = BitConverter.ToUInt16(msg, offset);
                    offset += 2;
                    for (int i = 0; i < nItems; i++)
                    {
                        CaptureInfo info = new CaptureInfo();
                        // Each CaptureInfo returns the next offset, or a negative value on
                        // failure, which ends the loop.
                        offset = info.DeSerialize(version, msg, offset);
                        if (offset < 0)
                        {
                            // After a failed item the negative offset is passed to the device
                            // read; the message is marked valid only if the device read returns a
                            // positive offset.
                            break;
                        }
                        // Parsed items are appended to the existing list, so deserializing twice
                        // would add the items again.
                        _info.Add(info);
                    }
                    // The device status comes after all the items, so the items must be read first
                    // to find where it starts.
                    offset = _device.DeSerialize(version, msg, offset);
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
            byte[] deviceMsg = _device.Serialize(version);
            int sumLength = 0;
            ArrayList infoMsgs = new ArrayList();
            // Every element of _info must be a CaptureInfo, otherwise the foreach cast throws.
            foreach (CaptureInfo info in _info)
            {
                byte[] infoMsg = info.Serialize(version);
                infoMsgs.Add(infoMsg);
                sumLength += infoMsg.Length;
            }

            // The total size is the header, a two-byte count, each item's own serialized length,
            // and the device block. For example, two items of 10 and 12 bytes and a 30-byte device
            // give the header plus 54 bytes.
            byte[] msg = new byte[header.Length + deviceMsg.Length + 2 + sumLength];
            int offset = 0;
            // Base part
            Util.CopyArray(header, 0, msg, offset, header.Length);
            offset += header.Length;
            // Amount of infos
            Util.CopyArray(BitConverter.GetBytes((UInt16)infoMsgs.Count), 0, msg, offset, 2);
            offset += 2;
            // Infos
            foreach (byte[] m in infoMsgs)
            {
                Util.CopyArray(m, 0, msg, offset, m.Length);
                offset += m.Length;
            }
            // Device
            Util.CopyArray(deviceMsg, 0, msg, offset, deviceMsg.Length);
            offset += deviceMsg.Length;

            return msg;
        }
        #endregion

        #region properties
        /// <summary>
        /// The devices GrabberStatus
        /// </summary>
        public GrabberStatus Device
        {
            get
            {
                return _device;
            }
        }
        /// <summary>
        /// The info.
        /// </summary>
        public ArrayList Info
        {
            get
            {
                return _info;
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
            // Only the number of items is logged, not their contents.
            return string.Format("MobileCapturedFilesInfoResp: {0}, device: {1}, info: {2}", base.ToString(), _device, _info.Count);
        }
        #endregion
    }
}

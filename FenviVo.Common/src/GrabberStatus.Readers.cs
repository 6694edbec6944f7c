/*
 * Rebuilds a GrabberStatus from either of its two wire forms: a packed binary record read by
 * DeSerialize, and a grab_stat XML element read by FromXmlNode. DeSerialize moves one index
 * through the buffer and checks each variable-length string through ReadString before reading it.
 * It returns the end offset, so a caller can read the next record from the same array. FromXmlNode
 * lays the document over the current field values, so elements missing from the XML leave those
 * fields as they were. Both readers catch and log exceptions, and any fields already assigned at
 * that point stay assigned.
 */
using System;
using System.Xml;
using System.Net;
using System.Text;

using FenviVo.Generic;

namespace FenviVo.Common
{
    /// <summary>
    /// The readers of GrabberStatus: the reverse of ToXmlNode and of Serialize (v1 and v2).
    /// </summary>
    public partial class GrabberStatus
    {
        #region IBinSerialize members
        /// <summary>
        /// Reads the layout Serialize writes; v2 adds the AudioOn byte and the flags word. Returns
        /// the offset just past the record, or -1 when the buffer is too short. Alias is read into
        /// the alias itself (Serialize wrote Alias, which may be the grabber name).
        /// </summary>
        public int DeSerialize(eSerializationVersion version, byte[] arr, int offset)
        {
            // fixed part of v1: every string empty
            const int MIN_LENGTH = 4 + 2 + 16 + 8 + 2 + 1 + 1 + 1 + 1 + 1 + 1 + 1 + 1;

            // A null array, an offset at or past the end, or fewer than 40 bytes fails before
            // anything is read. The 40 bytes are the v1 record with all three strings empty: 4
            // address, 2 port, 16 guid, 8 time, 2 motion, 4 single-byte fields, 3 length bytes and
            // 1 transport.
            if (null == arr || offset < 0 || (arr.Length - offset) < MIN_LENGTH)
            {
                return -1;
            }

            try
            {
                int index = offset;

                //  IP
                byte[] addr = new byte[4];
                Util.CopyArray(arr, index, addr, 0, 4);
                index += 4;
                // The four address bytes are taken in buffer order as an IPv4 address. The port
                // follows as a 16-bit value in the machine's byte order, because BitConverter is
                // used.
                _ip = new IPEndPoint(new IPAddress(addr), BitConverter.ToUInt16(arr, index));
                index += 2;

                //  Guid
                byte[] guid = new byte[16];
                Util.CopyArray(arr, index, guid, 0, 16);
                _guid = new Guid(guid);
                index += 16;

                //  Last update time (stored as local time)
                _lastUpdateTime = Util.UnixMillisecondsToDateTime(BitConverter.ToInt64(arr, index)).ToLocalTime();
                index += 8;

                //  MotionDetection settings
                DeSerializeMotionSettings(BitConverter.ToUInt16(arr, index));
                index += 2;

                // State and mode are cast from single bytes with no range check. For capture and
                // public, any nonzero byte counts as true.
                _state = (eGrabberState)arr[index++];
                _mode = (eGrabberMode)arr[index++];
                _capture = arr[index++] != 0;
                _public = arr[index++] != 0;

                //  Owner, Alias, PublishingPoint: a length byte, then UTF-8
                index = ReadString(arr, index, out _owner);
                // Each string is read only if the one before it succeeded, so a -1 from any of
                // them carries through to the check below.
                if (index > 0)
                {
                    index = ReadString(arr, index, out _alias);
                }
                if (index > 0)
                {
                    index = ReadString(arr, index, out _publishingPoint);
                }
                // The transport byte still has to fit after the strings. For example, a buffer
                // that ends right after the publishing point fails here.
                if (index < 0 || index >= arr.Length)
                {
                    return -1;
                }

                //  Transport
                _transport = (eTransport)arr[index++];

                // Only v2 reads past the transport byte; any other version returns the offset just
                // after it.
                if (eSerializationVersion.v2 == version)
                {
                    // v2 needs five more bytes: one for AudioOn and four for the flags word.
                    if (arr.Length - index < 5)
                    {
                        return -1;
                    }

                    //  AudioOn
                    _audio = arr[index++] != 0;

                    // The flags word is read in the machine's byte order, just like the other
                    // BitConverter fields.
                    uint flags = BitConverter.ToUInt32(arr, index);
                    index += 4;

                    _allowPublicityModification = (flags & PUBLICITY_MOD_MASK) != 0;
                    _allowCaptureActivation = (flags & CAPTURE_ACTIVATION_MASK) != 0;
                    _allowStreamQualityAdjustment = (flags & STREAM_QUALITY_ADJ_MASK) != 0;
                    _allowAudioActivation = (flags & AUDIO_ACTIVATION_MASK) != 0;
                    _allowMotionDetectionActivation = (flags & MOTION_DETECT_ACTIVATION_MASK) != 0;

                    // These two motion settings come from the 16-bit motion value decoded above
                    // and are then set again from the flags word. The capture length is the bits
                    // selected by CAPTURE_LENGTH_MASK, shifted down by 8.
                    _motionSettings.ActivateCaptureOnMotionDetection = (flags & CAPTURE_ON_MOTION_MASK) != 0;
                    _motionSettings.CaptureLength = (int)((flags & CAPTURE_LENGTH_MASK) >> 8);
                }

                return index;
            }
            catch (Exception ex)
            {
                // This uses the overload without a level, which logs at LogLevel.ALL, so the line
                // is written under any nonzero Logger mask.
                Logger.WriteLog(ex.Message);
                Logger.WriteLog(ex.StackTrace);
            }

            // Reached only after an exception, such as a malformed guid or an out-of-range read.
            return -1;
        }
        #endregion

        #region private methods
        /// <summary>
        /// Reads a string written as one length byte and its UTF-8 bytes. Returns the index past
        /// it, or -1 when the buffer ends first.
        /// </summary>
        private static int ReadString(byte[] arr, int index, out string value)
        {
            // value is set first so the out parameter holds an empty string on the failure path
            // too.
            value = "";

            // Fails when the length byte lies past the end, or when fewer bytes follow it than it
            // claims. For example, with the index at arr.Length - 3 and a length byte of 5, only 2
            // bytes remain, so the result is -1.
            if (index >= arr.Length || arr.Length - index - 1 < arr[index])
            {
                return -1;
            }

            int len = arr[index++];
            value = Encoding.UTF8.GetString(arr, index, len);

            return index + len;
        }

        /// <summary>
        /// Reads the grab_stat element that ToXmlNode writes. A missing element keeps the current
        /// value; the preview may be hex or base64 (ToXmlNode's image2HexString), and the
        /// motion_settings element, when present, is read in full over the packed enc_prof value.
        /// </summary>
        protected void FromXmlNode(string xml)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                // Clearing XmlResolver stops the parser from resolving external entities or DTDs
                // while loading.
                doc.LoadXml(xml);

                XmlNode root = doc.DocumentElement;

                _id = Util.GetXmlNodeData(root, "id", _id);

                IPAddress addr;
                // A missing or unparsable address keeps the current one. The port goes through the
                // int overload and likewise keeps the current port.
                if (!IPAddress.TryParse(Util.GetXmlNodeData(root, "ip/addr"), out addr))
                {
                    addr = _ip.Address;
                }
                _ip = new IPEndPoint(addr, Util.GetXmlNodeData(root, "ip/port", _ip.Port));

                _host = Util.GetXmlNodeData(root, "host", _host);
                _alias = Util.GetXmlNodeData(root, "alias", _alias);
                _grabber = Util.GetXmlNodeData(root, "grab", _grabber);
                // A missing or unparsable enc_prof falls back to the value SerializeMotionSettings
                // packs from the current settings.
                DeSerializeMotionSettings(Util.GetXmlNodeData(root, "enc_prof", SerializeMotionSettings()));
                _publishingPoint = Util.GetXmlNodeData(root, "pub_pt", _publishingPoint);
                _on = Util.GetXmlNodeData(root, "on", _on);
                _off = Util.GetXmlNodeData(root, "off", _off);
                _alwaysOn = Util.GetXmlNodeData(root, "always_on", _alwaysOn);
                // State and mode are read as bytes, so text that is non-numeric or outside 0-255
                // keeps the current value.
                _state = (eGrabberState)Util.GetXmlNodeData(root, "state", (byte)_state);
                _mode = (eGrabberMode)Util.GetXmlNodeData(root, "grab_mode", (byte)_mode);

                string guid = Util.GetXmlNodeData(root, "guid");
                // A guid element that is present but malformed throws. The catch below then skips
                // every field after this one.
                if (guid.Length > 0)
                {
                    _guid = new Guid(guid);
                }

                _capture = Util.GetXmlNodeData(root, "capture", _capture);
                _public = Util.GetXmlNodeData(root, "public", _public);
                _errorDescription = Util.GetXmlNodeData(root, "descr", _errorDescription);
                _owner = Util.GetXmlNodeData(root, "owner", _owner);
                // The time is round-tripped through Unix milliseconds, so even a missing element
                // truncates the current value to whole milliseconds.
                _lastUpdateTime = Util.UnixMillisecondsToDateTime(Util.GetXmlNodeData(root, "last_update", Util.DateTimeToUnixMilliseconds(_lastUpdateTime))).ToLocalTime();
                _transport = (eTransport)Util.GetXmlNodeData(root, "media_transport", (byte)_transport);

                string preview = Util.GetXmlNodeData(root, "preview").Trim();
                // Hex is tried first: "ff00" is valid base64 as well, but it is read as the two
                // bytes ff and 00. Bad base64 throws into the catch. Bytes that decode to no image
                // set _preview to null through ByteArray2Image.
                if (preview.Length > 0)
                {
                    _preview = Util.ByteArray2Image(IsHexString(preview) ? Util.HexString2ByteArray(preview) : Convert.FromBase64String(preview));
                }

                _allowCaptureActivation = Util.GetXmlNodeData(root, "allow_capture_activation", _allowCaptureActivation);
                _allowPublicityModification = Util.GetXmlNodeData(root, "allow_publicity_modification", _allowPublicityModification);
                _allowStreamQualityAdjustment = Util.GetXmlNodeData(root, "allow_quality_adjustment", _allowStreamQualityAdjustment);
                _allowAudioActivation = Util.GetXmlNodeData(root, "allow_audio_activationt", _allowAudioActivation);
                _audio = Util.GetXmlNodeData(root, "audio_on", _audio);
                _audioDevice = Util.GetXmlNodeData(root, "audio_device", _audioDevice);
                _allowMotionDetectionActivation = Util.GetXmlNodeData(root, "allow_motion_detection_activation", _allowMotionDetectionActivation);

                XmlNode motion = Util.GetXmlNode(root, "motion_settings");
                // This comes after enc_prof, so when motion_settings is present it replaces the
                // settings decoded from enc_prof entirely.
                if (null != motion)
                {
                    _motionSettings = new MotionSettings(motion.OuterXml);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLog(ex.Message);
                Logger.WriteLog(ex.StackTrace);
            }
        }

        /// <summary>
        /// True for an even-length string made only of hex digits in either case. For example,
        /// "ff00" passes and "abc" fails on its length.
        /// </summary>
        private static bool IsHexString(string s)
        {
            if (0 != s.Length % 2)
            {
                return false;
            }

            foreach (char c in s)
            {
                if (!Uri.IsHexDigit(c))
                {
                    return false;
                }
            }

            return true;
        }
        #endregion
    }
}

using System;
using System.Text;

using FenviVo.Generic;

namespace FenviVo.Common
{
    /// <summary>
    /// One captured file as a mobile client lists it (MobileCapturedFilesInfoResp): its name, when
    /// the capture started, its length and frame count, and its size on disk.
    /// </summary>
    public class CaptureInfo : IBinSerializable
    {
        #region ctors
        public CaptureInfo()
        {
        }

        public CaptureInfo(string name, DateTime startTime, long length, int framesCount, long size)
        {
            _name = (null == name) ? "" : name;
            _startTime = startTime;
            _length = length;
            _framesCount = framesCount;
            _size = size;
        }
        #endregion

        #region IBinSerializable Members
        /// <summary>
        /// 1 byte name length + the UTF-8 name + 8 start time + 8 length + 4 frames + 8 size.
        /// </summary>
        public int MinSerializedLength
        {
            get
            {
                return 1 + Encoding.UTF8.GetByteCount(_name) + 8 + 8 + 4 + 8;
            }
        }

        /// <summary>
        /// Layout: name length byte, UTF-8 name (up to 255 bytes), start time in Unix
        /// milliseconds, length in milliseconds, frames count, size in bytes. The version is not
        /// consulted.
        /// </summary>
        public byte[] Serialize(eSerializationVersion version)
        {
            byte[] name = Encoding.UTF8.GetBytes(_name);
            int nameLength = Math.Min(name.Length, 255);
            byte[] result = new byte[1 + nameLength + 8 + 8 + 4 + 8];
            int offset = 0;

            result[offset] = (byte)nameLength;
            offset += 1;

            Util.CopyArray(name, 0, result, offset, nameLength);
            offset += nameLength;

            Util.CopyArray(BitConverter.GetBytes(Util.DateTimeToUnixMilliseconds(_startTime)), 0, result, offset, 8);
            offset += 8;

            Util.CopyArray(BitConverter.GetBytes(_length), 0, result, offset, 8);
            offset += 8;

            Util.CopyArray(BitConverter.GetBytes(_framesCount), 0, result, offset, 4);
            offset += 4;

            Util.CopyArray(BitConverter.GetBytes(_size), 0, result, offset, 8);
            offset += 8;

            return result;
        }

        /// <summary>
        /// Returns the offset just past the record, or -1 when the buffer ends first.
        /// </summary>
        public int DeSerialize(eSerializationVersion version, byte[] arr, int offset)
        {
            if (null == arr || offset < 0 || offset >= arr.Length)
            {
                return -1;
            }

            int nameLength = arr[offset];

            if (arr.Length - offset < 1 + nameLength + 8 + 8 + 4 + 8)
            {
                return -1;
            }

            int index = offset + 1;

            _name = Encoding.UTF8.GetString(arr, index, nameLength);
            index += nameLength;

            _startTime = Util.UnixMillisecondsToDateTime(BitConverter.ToInt64(arr, index)).ToLocalTime();
            index += 8;

            _length = BitConverter.ToInt64(arr, index);
            index += 8;

            _framesCount = BitConverter.ToInt32(arr, index);
            index += 4;

            _size = BitConverter.ToInt64(arr, index);
            index += 8;

            return index;
        }
        #endregion

        #region Properties
        /// <summary>
        /// File name of the capture
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// When the capture started (local time)
        /// </summary>
        public DateTime StartTime
        {
            get { return _startTime; }
        }

        /// <summary>
        /// Length of the capture in milliseconds
        /// </summary>
        public long Length
        {
            get { return _length; }
        }

        public int FramesCount
        {
            get { return _framesCount; }
        }

        /// <summary>
        /// Size of the file in bytes
        /// </summary>
        public long Size
        {
            get { return _size; }
        }
        #endregion

        public override string ToString()
        {
            return string.Format("CaptureInfo - {0}:{1}:{2} ms:{3} frames:{4} bytes", _name, _startTime, _length, _framesCount, _size);
        }

        #region Members
        private string _name = "";
        private DateTime _startTime = DateTime.Now;
        private long _length = 0;
        private int _framesCount = 0;
        private long _size = 0;
        #endregion
    }
}

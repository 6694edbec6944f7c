using System;
using System.IO;

using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Grabber
{
    /// <summary>
    /// Capture file format (."lsm", SystemDefinitions.FENVIVO_MEDIA_FILE_EXT), little-endian
    /// (BitConverter):
    ///   int32  frame rate (frames per second)
    ///   int32  frames count (all frames, pcm audio frames included; the writer rewrites it when
    ///          it closes the file)
    ///   then per frame:
    ///   byte   codec (eFrameFormat value: jpeg, png, bmp images, pcm audio, ...)
    ///   int32  data length
    ///   bytes  data
    /// The capture writer writes the same layout. A negative length or data past the end of the
    /// file is a corrupt frame; reading stops there as at the end of the file.
    /// </summary>
    public class CaptureFileReader
    {
        public const int HEADER_LENGTH = 8;
        public const int FRAME_HEADER_LENGTH = 5;

        protected FileStream _stream = null;
        protected BinaryReader _reader = null;
        protected int _frameRate = 0;
        protected int _framesCount = 0;
        /// <summary>
        /// 1-based number of the frame that ReadNext returns next.
        /// </summary>
        protected ulong _currentFrame = 1;
        protected ulong _readAudioFrames = 0;

        #region start and stop
        /// <summary>
        /// Opens the file and reads its header; false when the file can't be opened or its header
        /// is short or holds a frame rate below 1.
        /// </summary>
        public bool Start(string file)
        {
            Stop();
            try
            {
                _stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                _reader = new BinaryReader(_stream);
                if (_stream.Length < HEADER_LENGTH)
                {
                    Stop();
                    return false;
                }
                _frameRate = _reader.ReadInt32();
                _framesCount = _reader.ReadInt32();
                _currentFrame = 1;
                _readAudioFrames = 0;
                if (_frameRate < 1)
                {
                    Stop();
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.WriteLog(String.Format("CaptureFileReader: {0}", e.Message), Logger.LogLevel.ERROR);
                Stop();
                return false;
            }
        }

        public void Stop()
        {
            if (_reader != null)
            {
                _reader.Close();
                _reader = null;
            }
            if (_stream != null)
            {
                _stream.Close();
                _stream = null;
            }
        }

        public bool IsActive
        {
            get { return _stream != null; }
        }
        #endregion start and stop

        #region reading
        /// <summary>
        /// Reads the next frame; null at the end of the file, on a corrupt frame or when stopped.
        /// </summary>
        public Frame ReadNext()
        {
            if (_stream == null)
            {
                return null;
            }
            long left = _stream.Length - _stream.Position;
            if (left < FRAME_HEADER_LENGTH)
            {
                return null;
            }
            eFrameFormat codec = (eFrameFormat)_reader.ReadByte();
            int length = _reader.ReadInt32();
            if (length < 0 || length > left - FRAME_HEADER_LENGTH)
            {
                Logger.WriteLog(String.Format("CaptureFileReader: corrupt frame {0} ({1} B)", _currentFrame, length), Logger.LogLevel.ERROR);
                return null;
            }
            Frame frame = new Frame(codec, _reader.ReadBytes(length));
            _currentFrame++;
            if (codec == eFrameFormat.pcm)
            {
                _readAudioFrames++;
            }
            return frame;
        }

        /// <summary>
        /// Setting it moves the reader to that frame (1 = the first frame), counting the pcm frames
        /// passed on the way as read; a position past the end leaves the reader at the end.
        /// </summary>
        public ulong CurrentFrame
        {
            get { return _currentFrame; }
            set
            {
                if (_stream == null)
                {
                    return;
                }
                _stream.Position = HEADER_LENGTH;
                _currentFrame = 1;
                _readAudioFrames = 0;
                while (_currentFrame < value && ReadNext() != null)
                {
                }
            }
        }

        public ulong ReadAudioFrames
        {
            get { return _readAudioFrames; }
        }

        public int FramesCount
        {
            get { return _framesCount; }
        }

        public int FrameRate
        {
            get { return _frameRate; }
        }
        #endregion reading
    }

    /// <summary>
    /// Gives the reader that fits a file: capture files by their extension, null for others.
    /// </summary>
    public class CaptureFileReaderFactory
    {
        public static CaptureFileReader GetInstance(string file)
        {
            if (file != null && file.EndsWith("." + SystemDefinitions.FENVIVO_MEDIA_FILE_EXT, StringComparison.OrdinalIgnoreCase))
            {
                return new CaptureFileReader();
            }
            return null;
        }
    }

    /// <summary>
    /// One frame of a capture file: its codec and its data.
    /// </summary>
    public class Frame
    {
        private eFrameFormat _codec;
        private byte[] _data;

        public Frame(eFrameFormat codec, byte[] data)
        {
            _codec = codec;
            _data = data;
        }

        public eFrameFormat Codec
        {
            get { return _codec; }
        }

        public byte[] Data
        {
            get { return _data; }
        }
    }
}

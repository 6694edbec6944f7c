using System;
using System.Collections;
using System.Drawing;
using System.IO;

using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Grabber
{
    /// <summary>
    /// Writes a capture file in the format CaptureFileReader reads (written down at the top of
    /// CaptureFileReader.cs): frame rate and frames count, then codec, length and data of each
    /// frame. Images go as jpeg, audio as pcm. The frames count is rewritten when the file closes.
    /// Writing stops with an error when the free space of the file's drive falls under the
    /// minimum, and without one when the capture's length has passed.
    /// </summary>
    public class CaptureFileWriter
    {
        private const long BYTES_PER_MB = 1024 * 1024;
        private const int FREE_SPACE_CHECK_INTERVAL = 1000; // In milliseconds

        private object _lock = new object();
        private BinaryWriter _writer = null;
        private string _file = "";
        private int _frameRate = 0;
        private int _framesCount = 0;
        private long _minFreeDriveSpaceMB = 0;
        private DateTime _stopTime = DateTime.MaxValue;
        private DateTime _lastFreeSpaceCheck = DateTime.MinValue;
        private string _lastErrorDescription = "";

        #region constructor
        public CaptureFileWriter(int frameRate, long minFreeDriveSpaceMB)
        {
            _frameRate = frameRate;
            _minFreeDriveSpaceMB = minFreeDriveSpaceMB;
        }
        #endregion constructor

        #region writing
        /// <summary>
        /// Creates the file (and its directory) and writes the header; writes after stopTime close
        /// it. False, with LastErrorDescription, when the drive is already under the minimum free
        /// space or the file can't be made.
        /// </summary>
        public bool Start(string file, DateTime stopTime)
        {
            lock (_lock)
            {
                Close();
                _file = file;
                _stopTime = stopTime;
                _framesCount = 0;
                _lastErrorDescription = "";
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
                    if (!CheckFreeSpace())
                    {
                        return false;
                    }
                    _writer = new BinaryWriter(new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.Read));
                    _writer.Write(_frameRate);
                    _writer.Write(_framesCount);
                    Logger.WriteLog(String.Format("capture started: {0}", file), Logger.LogLevel.INFO);
                    return true;
                }
                catch (Exception e)
                {
                    Fail(e.Message);
                    return false;
                }
            }
        }

        public bool WriteFrame(Image image)
        {
            return Write(eFrameFormat.jpeg, Util.Image2ByteArray(image));
        }

        public bool WriteAudio(byte[] pcm)
        {
            return Write(eFrameFormat.pcm, pcm);
        }

        /// <summary>
        /// Appends one frame. False once the capture is not active: never started, stopped, its
        /// length passed (the file is closed, no error) or the drive under the minimum free space
        /// or a write failed (closed, with LastErrorDescription).
        /// </summary>
        public bool Write(eFrameFormat codec, byte[] data)
        {
            lock (_lock)
            {
                if (_writer == null)
                {
                    return false;
                }
                if (DateTime.Now >= _stopTime)
                {
                    Close();
                    return false;
                }
                try
                {
                    // The free space is asked at most once a second.
                    if (DateTime.Now.Subtract(_lastFreeSpaceCheck).TotalMilliseconds >= FREE_SPACE_CHECK_INTERVAL && !CheckFreeSpace())
                    {
                        Close();
                        return false;
                    }
                    _writer.Write((byte)codec);
                    _writer.Write(data.Length);
                    _writer.Write(data);
                    _framesCount++;
                    return true;
                }
                catch (Exception e)
                {
                    Fail(e.Message);
                    Close();
                    return false;
                }
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                Close();
            }
        }

        /// <summary>
        /// Rewrites the frames count in the header and closes the file.
        /// </summary>
        private void Close()
        {
            if (_writer == null)
            {
                return;
            }
            try
            {
                _writer.Seek(4, SeekOrigin.Begin);
                _writer.Write(_framesCount);
                Logger.WriteLog(String.Format("capture ended: {0}, {1} frames", _file, _framesCount), Logger.LogLevel.INFO);
            }
            catch (Exception e)
            {
                Fail(e.Message);
            }
            finally
            {
                _writer.Close();
                _writer = null;
            }
        }

        private void Fail(string description)
        {
            _lastErrorDescription = description;
            Logger.WriteLog(String.Format("capture {0}: {1}", _file, description), Logger.LogLevel.ERROR);
        }
        #endregion writing

        #region free space
        private bool CheckFreeSpace()
        {
            _lastFreeSpaceCheck = DateTime.Now;
            long free = GetAvailableFreeSpace(_file);
            if (free < _minFreeDriveSpaceMB * BYTES_PER_MB)
            {
                Fail(String.Format("Free drive space {0} MB is under the minimum of {1} MB, capture stopped.", free / BYTES_PER_MB, _minFreeDriveSpaceMB));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Free space for the user on the drive (mount point) that holds the file: the drive with
        /// the longest root the path starts with.
        /// </summary>
        private static long GetAvailableFreeSpace(string file)
        {
            string path = Path.GetFullPath(file);
            DriveInfo drive = null;
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                string root = d.Name.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (path.StartsWith(root, StringComparison.OrdinalIgnoreCase) && (drive == null || d.Name.Length > drive.Name.Length))
                {
                    drive = d;
                }
            }
            return drive.AvailableFreeSpace;
        }
        #endregion free space

        #region capture files
        /// <summary>
        /// The file of a capture that starts at the given time: the alias (characters a file name
        /// can't hold as '_') and the time, e.g. "cam1_20261213_190501.lsm".
        /// </summary>
        public static string GetFileName(string dir, string alias, DateTime start)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                alias = alias.Replace(c, '_');
            }
            return Path.Combine(dir, String.Format("{0}_{1:yyyyMMdd_HHmmss}.{2}", alias, start, SystemDefinitions.FENVIVO_MEDIA_FILE_EXT));
        }

        /// <summary>
        /// A CaptureInfo for each capture file in the directory (an empty one is the working
        /// directory, where GetFileName puts captures then), by name; none when the directory is
        /// missing. A file whose header can't be read is left out.
        /// </summary>
        public static ArrayList GetCaptureInfos(string dir)
        {
            ArrayList infos = new ArrayList();
            dir = dir == "" ? "." : dir;
            if (!Directory.Exists(dir))
            {
                return infos;
            }
            string[] files = Directory.GetFiles(dir, "*." + SystemDefinitions.FENVIVO_MEDIA_FILE_EXT);
            Array.Sort(files);
            foreach (string file in files)
            {
                try
                {
                    infos.Add(GetCaptureInfo(file));
                }
                catch (Exception e)
                {
                    Logger.WriteLog(String.Format("capture {0}: {1}", file, e.Message), Logger.LogLevel.ERROR);
                }
            }
            return infos;
        }

        /// <summary>
        /// Reads the file through CaptureFileReader: the frames count is that of the frames in
        /// the file (a capture still being written has 0 in its header), the length that of its
        /// images at the file's frame rate, and the start time the last write less the length.
        /// </summary>
        private static CaptureInfo GetCaptureInfo(string file)
        {
            CaptureFileReader reader = new CaptureFileReader();
            if (!reader.Start(file))
            {
                throw new IOException("no capture header");
            }
            int frames = 0;
            long images = 0;
            Frame frame;
            while ((frame = reader.ReadNext()) != null)
            {
                frames++;
                if (frame.Codec != eFrameFormat.pcm)
                {
                    images++;
                }
            }
            reader.Stop();
            long milliseconds = images * 1000 / reader.FrameRate;
            FileInfo info = new FileInfo(file);
            return new CaptureInfo(info.Name, info.LastWriteTime.AddMilliseconds(-milliseconds), milliseconds, frames, info.Length);
        }
        #endregion capture files

        #region properties
        public bool IsActive
        {
            get { return _writer != null; }
        }

        /// <summary>
        /// Empty unless the last capture ended with an error.
        /// </summary>
        public string LastErrorDescription
        {
            get { return _lastErrorDescription; }
        }
        #endregion properties
    }
}

/*
 * Wraps one native audio device from AudioApi.dll, addressed by the id CreatePlayerRecorder
 * returns, for playing and recording PCM audio and producing DTMF tones. A constructor creates the
 * device and, on a positive id, calls Init to build the tone tables and initialize the native
 * side; later calls pass that id back, and the finalizer destroys any nonzero id. Playback takes a
 * WAV file, whose header sets the device format before the rest plays, or a raw buffer played in
 * the current format. Native callbacks become the three public events.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using FenviVo.Generic;
using System.Runtime.CompilerServices;
using FenviVo.Events;

namespace FenviVo.Audio
{
    public partial class WavePlayerRecorder
    {
        //Define all the DLL procedures
        private class AudioApi
        {
            /// <summary>
            /// Every call except CreatePlayerRecorder and QuerySoundDevices takes the Int64 id from
            /// creation; the UInt32 results are compared with the MMSYSERR codes below.
            /// </summary>
            [DllImport("AudioApi.dll")]
            public static extern unsafe Int64 CreatePlayerRecorder(eConfig config, char* pDeviceName);
            [DllImport("AudioApi.dll")]
            public static extern void DestroyPlayerRecorder(Int64 id);
            [DllImport("AudioApi.dll")]
            public static extern void SetPhoneAudioFormat(Int64 id);
            [DllImport("AudioApi.dll")]
            public static extern void SetAudioFormat(Int64 id, UInt32 dwSampleRate, UInt16 wChannels, UInt16 wBitsPerSample, UInt16 wFormatTag);
            [DllImport("AudioApi.dll")]
            public static extern WinMMAPI.PCMWAVEFORMAT GetAudioFormat(Int64 id);
            [DllImport("AudioApi.dll")]
            public unsafe static extern UInt32 Play(Int64 id, byte* pBuffer, int bufferLength, [MarshalAs(UnmanagedType.Bool)] bool loop, WavePlayerCallBack pCallback, UInt32 frameId);
            [DllImport("AudioApi.dll")]
            public static extern UInt32 Record(Int64 id, int frameLength, WaveRecorderStartCallBack pStartCallback, WaveRecorderFrameFinishedCallBack pFrameFinishedCallback);
            [DllImport("AudioApi.dll")]
            public static extern UInt32 Stop(Int64 id);
            [DllImport("AudioApi.dll")]
            public static extern UInt32 Close(Int64 id);
            [DllImport("AudioApi.dll")]
            public static extern UInt32 Init(Int64 id);
            [DllImport("AudioApi.dll")]
            public static extern int GetSystemID(Int64 id);
            [DllImport("AudioApi.dll")]
            [return: MarshalAs(UnmanagedType.U1)]
            public static extern bool IsActive(Int64 id);
            [DllImport("AudioApi.dll")]
            public static extern unsafe void GetName(Int64 id, char* pDeviceName, ref int deviceNameLength);
            [DllImport("AudioApi.dll")]
            public static extern unsafe UInt32 QuerySoundDevices(eConfig config, int devicesSeparator, char* pDevices, ref int devicesLength);

            /// <summary>
            /// Native code calls back through these signatures, so the delegates passed in must
            /// stay reachable from managed code while native code may still invoke them; the class
            /// keeps them in fields for that reason.
            /// </summary>
            public delegate void WaveRecorderStartCallBack(Int64 id);
            public delegate void WaveRecorderFrameFinishedCallBack(Int64 id, ref RECORDER_EVENT e);
            public delegate void WavePlayerCallBack(Int64 id, uint frameId);
        }

        /// <summary>
        /// MMSYSERR result codes and WAV header offsets used to read native results and file
        /// contents.
        /// </summary>
        public class WinMMAPI
        {
            public const UInt32 MMSYSERR_BASE = 0;
            public const UInt32 MMSYSERR_NOERROR = 0;
            public const UInt32 MMSYSERR_ERROR = (MMSYSERR_BASE + 1);
            public const UInt32 MMSYSERR_BADDEVICEID = (MMSYSERR_BASE + 2);
            public const UInt32 MMSYSERR_NOTENABLED = (MMSYSERR_BASE + 3);
            public const UInt32 MMSYSERR_ALLOCATED = (MMSYSERR_BASE + 4);
            public const UInt32 MMSYSERR_INVALHANDLE = (MMSYSERR_BASE + 5);
            public const UInt32 MMSYSERR_NODRIVER = (MMSYSERR_BASE + 6);
            public const UInt32 MMSYSERR_NOMEM = (MMSYSERR_BASE + 7);
            public const UInt32 MMSYSERR_NOTSUPPORTED = (MMSYSERR_BASE + 8);
            public const UInt32 MMSYSERR_BADERRNUM = (MMSYSERR_BASE + 9);
            public const UInt32 MMSYSERR_INVALFLAG = (MMSYSERR_BASE + 10);
            public const UInt32 MMSYSERR_INVALPARAM = (MMSYSERR_BASE + 11);
            public const UInt32 MMSYSERR_HANDLEBUSY = (MMSYSERR_BASE + 12);

            public const UInt32 MMSYSERR_INVALIDALIAS = (MMSYSERR_BASE + 13);
            public const UInt32 MMSYSERR_BADDB = (MMSYSERR_BASE + 14);
            public const UInt32 MMSYSERR_KEYNOTFOUND = (MMSYSERR_BASE + 15);
            public const UInt32 MMSYSERR_READERROR = (MMSYSERR_BASE + 16);
            public const UInt32 MMSYSERR_WRITEERROR = (MMSYSERR_BASE + 17);
            public const UInt32 MMSYSERR_DELETEERROR = (MMSYSERR_BASE + 18);
            public const UInt32 MMSYSERR_VALNOTFOUND = (MMSYSERR_BASE + 19);
            public const UInt32 MMSYSERR_NODRIVERCB = (MMSYSERR_BASE + 20);
            public const UInt32 MMSYSERR_MOREDATA = (MMSYSERR_BASE + 21);
            /// <summary>
            /// MMSYSERR_LASTERROR shares the value 21 with MMSYSERR_MOREDATA, marking the top of
            /// the range rather than a separate code.
            /// </summary>
            public const UInt32 MMSYSERR_LASTERROR = (MMSYSERR_BASE + 21);

            public const int MAXPNAMELEN = 64;
            public const int WAVEOUTCAPS_LENGTH = 84;
            public const int WAVEINCAPS_LENGTH = 80;

            public const UInt32 CALLBACK_NULL = 0x00000000;
            /// <summary>
            /// In the canonical 44-byte RIFF/WAVE header the samples begin at byte 44 and the
            /// format tag sits at byte 20, followed by the other PCMWAVEFORMAT fields in the order
            /// declared below.
            /// </summary>
            public const int WF_OFFSET_DATA = 44;
            public const int WF_OFFSET_FORMATTAG = 20;

            /// <summary>
            /// Sequential layout keeps the declared field order, which must match the native struct
            /// GetAudioFormat returns by value.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct PCMWAVEFORMAT
            {
                public ushort wFormatTag;
                public ushort nChannels;
                public UInt32 nSamplesPerSec;
                public UInt32 nAvgBytesPerSec;
                public ushort nBlockAlign;
                public ushort wBitsPerSample;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct WAVEFORMATEX
            {
                public ushort wFormatTag;
                public ushort nChannels;
                public UInt32 nSamplesPerSec;
                public UInt32 nAvgBytesPerSec;
                public ushort nBlockAlign;
                public ushort wBitsPerSample;
                public ushort cbSize;
            }
        }

        /// <summary>
        /// Passed by reference from native code for each recorded frame: a pointer to the recorded
        /// bytes and their count, which OnWaveRecorderFrameFinished copies out.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECORDER_EVENT
        {
            public IntPtr pBuffer;
            public int bufferLength;
        }

        /// <summary>
        /// Raised from inside the native callbacks, so handlers run on the thread the native code
        /// calls back on.
        /// </summary>
        public event WaveInDeviceEventHandler WaveInRecordStarted;
        public event WaveInDeviceEventHandler WaveInRecordFrameFinished;
        public event WaveOutDeviceEventHandler WaveOutPlayFrameFinished;

        /// <summary>
        /// Positive when CreatePlayerRecorder succeeded; zero or less means creation failed, Init
        /// was not run and the DTMF tables stay null.
        /// </summary>
        private long _id;
        /// <summary>
        /// Play and Record replace these with new delegates on each call; the field keeps the
        /// latest one reachable while native code can call it.
        /// </summary>
        private AudioApi.WaveRecorderStartCallBack _recorderStartCallBack;
        private AudioApi.WaveRecorderFrameFinishedCallBack _recorderFrameFinishedCallback;
        private AudioApi.WavePlayerCallBack _playerFramePlayFinishedCallback;

        /// <summary>
        /// Tone tables indexed 0 to 11 by GetDtmfBuffer; null until Init runs.
        /// </summary>
        private short[][] _standardDTMF;
        private short[][] _longDTMF;

        /// <summary>
        /// Passed to native creation and device queries to choose player or recorder; cPlayer is 0
        /// and cRecorder 1.
        /// </summary>
        public enum eConfig { cPlayer, cRecorder };

        //Construct WavePlayerRecorder with a device name
        public WavePlayerRecorder(eConfig config, String name)
        {
            // Pins the name's characters, which a string keeps null-terminated, so native code gets
            // a stable pointer during the create call (a null name gives a null pointer).
            unsafe
            {
                fixed (char* pName = name)
                {
                    // Only a positive id counts as success below.
                    _id = AudioApi.CreatePlayerRecorder(config, pName);
                    if (_id > 0)
                    {
                        // Init's result is not checked here; the log line depends only on the id.
                        Init();
                        Logger.WriteLog("created " + config + ", " + name + "(id = " + _id + ")", Logger.LogLevel.INFO);
                    }
                    else
                    {
                        Logger.WriteLog("failed to create " + config + ", " + name, Logger.LogLevel.ERROR);
                    }
                }
            }
        }

        //Default constructor
        public WavePlayerRecorder(eConfig config)
        {
            unsafe
            {
                // Passes a null name pointer, which the failure log calls the default device;
                // unlike the named constructor, success is not logged.
                _id = AudioApi.CreatePlayerRecorder(config, null);
                if (_id > 0)
                {
                    Init();
                }
                else
                {
                    Logger.WriteLog("failed to create default " + config, Logger.LogLevel.ERROR);
                }
            }
        }

        //Destruct WavePlayerRecorder
        ~WavePlayerRecorder()
        {
            // Releases the native device only when the garbage collector finalizes the object.
            if (_id != 0) AudioApi.DestroyPlayerRecorder(_id);
        }

        //Get system ID of the device
        public int SystemID
        {
            get
            {
                // Forwarded to native code on each read; nothing is cached.
                return AudioApi.GetSystemID(_id);
            }
        }

        public bool IsActive
        {
            get
            {
                return AudioApi.IsActive(_id);
            }
        }

        public const String DEFAULT_AUDIO_DEVICE_NAME = "ZMM USB Phone";

        private const int DTMF_SAMPLE_RATE = 8000;
        private const int DTMF_CHANNELS = 1;
        private const int DTMF_BITS_PER_SAMPLE = 16;
        private const Double DTMF_TIME = 0.1;

        private const int SEQUENCE_DTMF_TIME = 200;
        private const int SEQUENCE_SILENCE_TIME = 100;

        #region Methods

        /// <summary>
        /// Builds the standard table with DTMF_TIME and the long table with 2 as the duration
        /// argument, both at 8000 Hz and amplitude 32767 &gt;&gt; 1 = 16383, about half of full
        /// scale; the tables are rebuilt even if the native step then fails.
        /// </summary>
        public bool Init()
        {
            InitDTMF(DTMF_TIME, DTMF_SAMPLE_RATE, Int16.MaxValue >> 1, ref _standardDTMF);
            InitDTMF(2, DTMF_SAMPLE_RATE, Int16.MaxValue >> 1, ref _longDTMF);

            // True only when native init returns MMSYSERR_NOERROR, which is 0.
            return (AudioApi.Init(_id) == WinMMAPI.MMSYSERR_NOERROR);
        }

        /// <summary>
        /// Each Notify helper does nothing when no handler is subscribed; the record-start event
        /// passes null event args.
        /// </summary>
        private void NotifyRecordStartListeners()
        {
            if (WaveInRecordStarted != null)
                WaveInRecordStarted(this, null);
        }
        private void NotifyRecordFrameFinishedListeners(WaveInDeviceEventArgs e)
        {
            if (WaveInRecordFrameFinished != null)
                WaveInRecordFrameFinished(this, e);
        }

        private void NotifyPlayFrameFinishedListeners(WaveOutDeviceEventArgs e)
        {
            if (WaveOutPlayFrameFinished != null)
                WaveOutPlayFrameFinished(this, e);
        }

        public bool Play(String fileName, UInt32 frameId)
        {
            return Play(fileName, false, frameId);
        }

        public bool Play(String fileName)
        {
            return Play(fileName, false);
        }

        /// <summary>
        /// Reads the whole file into memory, lets SetAudioFormat take the device format from its
        /// WAV header and strip the header, then plays the remaining bytes. Returns false without
        /// reading when no device was created, and logs and returns false if opening or reading the
        /// file throws.
        /// </summary>
        public bool Play(String fileName, bool loop, UInt32 frameId)
        {
            bool played = false;
            try
            {
                if (_id != 0)
                {
                    byte[] buffer = null;
                    using (BufferedStream inStream = new BufferedStream(File.OpenRead(fileName)))
                    {
                        buffer = new byte[inStream.Length];
                        inStream.Read(buffer, 0, buffer.Length);
                    }

                    if (buffer != null)
                    {
                        // Replaces buffer with the sample bytes after the header; a file of 44
                        // bytes or fewer is played whole in the 8 kHz mono phone format instead.
                        SetAudioFormat(ref buffer);
                        played = Play(buffer, loop, frameId);
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.WriteLog(exc.Message, Logger.LogLevel.ERROR);
                Logger.WriteLog(exc.StackTrace, Logger.LogLevel.ERROR);
            }
            return played;
        }

        public bool Play(String fileName, bool loop)
        {
            return Play(fileName, loop, 0);
        }

        public bool Play(byte[] buffer, UInt32 frameId)
        {
            return Play(buffer, false, frameId);
        }

        public bool Play(byte[] buffer)
        {
            return Play(buffer, false);
        }

        /// <summary>
        /// Plays raw bytes in whatever format the device last had; returns false without calling
        /// native code for a missing device or a null or empty buffer.
        /// </summary>
        public bool Play(byte[] buffer, bool loop, UInt32 frameId)
        {
            bool res = false;
            // Created before the guard and stored so it stays reachable; the frameId comes back
            // through this callback to WaveOutPlayFrameFinished listeners.
            _playerFramePlayFinishedCallback = new AudioApi.WavePlayerCallBack(this.OnWavePlayFrameFinished);
            unsafe
            {
                if (_id != 0 && buffer != null && buffer.Length > 0)
                {
                    // The array is pinned only for the duration of the native Play call.
                    fixed (byte* pBuffer = buffer)
                    {
                        if (AudioApi.Play(_id, pBuffer, buffer.Length, loop, _playerFramePlayFinishedCallback, frameId) == WinMMAPI.MMSYSERR_NOERROR)
                        {
                            res = true;
                        }
                    }
                }
            }
            return res;
        }

        public bool Play(byte[] buffer, bool loop)
        {
            return Play(buffer, loop, 0);
        }

        /// <summary>
        /// Registers the start and frame callbacks and starts recording with the given frame
        /// length; true only on MMSYSERR_NOERROR. Each recorded frame reaches listeners through
        /// OnWaveRecorderFrameFinished.
        /// </summary>
        public bool Record(int frameLength)
        {
            bool res = true;

            _recorderStartCallBack = new AudioApi.WaveRecorderStartCallBack(OnWaveRecorderStarted);
            _recorderFrameFinishedCallback = new AudioApi.WaveRecorderFrameFinishedCallBack(OnWaveRecorderFrameFinished);
            UInt32 err = AudioApi.Record(_id, frameLength, _recorderStartCallBack, _recorderFrameFinishedCallback);
            if (err != WinMMAPI.MMSYSERR_NOERROR)
                res = false;
            return res;
        }

        /// <summary>
        /// Stop and Close only report whether native code returned MMSYSERR_NOERROR; neither
        /// releases the id, which the finalizer does.
        /// </summary>
        public bool Stop()
        {
            return AudioApi.Stop(_id) == WinMMAPI.MMSYSERR_NOERROR;
        }

        public bool Close()
        {
            return AudioApi.Close(_id) == WinMMAPI.MMSYSERR_NOERROR;
        }

        public WinMMAPI.PCMWAVEFORMAT GetAudioFormat()
        {
            return AudioApi.GetAudioFormat(_id);
        }

        /// <summary>
        /// Applies 8000 Hz, 16-bit PCM (format tag 1 is WAVE_FORMAT_PCM) with one channel, or two
        /// when stereo is true, the same rate and depth as the DTMF constants.
        /// </summary>
        public void SetPhoneAudioFormat(bool stereo)
        {
            SetAudioFormat(
                DTMF_SAMPLE_RATE, 
                (ushort)(stereo ? 2 : 1), 
                DTMF_BITS_PER_SAMPLE, 
                1);
        }

        public void SetAudioFormat(UInt32 dwSampleRate, UInt16 wChannels, UInt16 wBitsPerSample, UInt16 wFormatTag)
        {
            AudioApi.SetAudioFormat(_id, dwSampleRate, wChannels, wBitsPerSample, wFormatTag);
        }

        /// <summary>
        /// Reads the format straight from a canonical WAV header: tag at byte 20, channels at 22,
        /// sample rate at 24, byte rate at 28, block align at 32 and bits per sample at 34, each in
        /// machine byte order, which matches the file's little-endian order on little-endian hosts.
        /// It then sets the device to that rate, channel count, depth and tag, and replaces file
        /// with the bytes from offset 44. The fixed layout is assumed; no chunk markers are
        /// checked.
        /// </summary>
        private unsafe void SetAudioFormat(ref byte[] file)
        {
            // Needs more than 44 bytes; null or shorter input leaves file unchanged and falls back
            // to the 8 kHz mono phone format.
            if (file != null && file.Length > WinMMAPI.WF_OFFSET_DATA)
            {
                WinMMAPI.PCMWAVEFORMAT pcmWaveFormat = new WinMMAPI.PCMWAVEFORMAT();
                int index = WinMMAPI.WF_OFFSET_FORMATTAG;
                fixed (byte* b = &file[index])
                {
                    pcmWaveFormat.wFormatTag = *(ushort*)b;
                }
                index += 2;
                fixed (byte* b = &file[index])
                {
                    pcmWaveFormat.nChannels = *(ushort*)b;
                }
                index += 2;
                fixed (byte* b = &file[index])
                {
                    pcmWaveFormat.nSamplesPerSec = *(UInt32*)b;
                }
                index += 4;
                fixed (byte* b = &file[index])
                {
                    pcmWaveFormat.nAvgBytesPerSec = *(UInt32*)b;
                }
                index += 4;
                fixed (byte* b = &file[index])
                {
                    pcmWaveFormat.nBlockAlign = *(ushort*)b;
                }
                index += 2;
                fixed (byte* b = &file[index])
                {
                    pcmWaveFormat.wBitsPerSample = *(ushort*)b;
                }
                index += 2;

                SetAudioFormat(pcmWaveFormat.nSamplesPerSec, pcmWaveFormat.nChannels, pcmWaveFormat.wBitsPerSample, pcmWaveFormat.wFormatTag);
                // Example: a 1,044-byte file gives 1,000 data bytes copied from offset 44, and
                // since file is passed by ref the caller's variable now points at them.
                byte[] data = new byte[file.Length - WinMMAPI.WF_OFFSET_DATA];
                Util.CopyArray(file, WinMMAPI.WF_OFFSET_DATA, data, 0, data.Length);
                file = data;
            }
            else
            {
                SetPhoneAudioFormat(false);
            }
        }


        /// <summary>
        /// Virtual so a subclass can act on native events first; an override that skips the Notify
        /// call silences that event.
        /// </summary>
        protected virtual void OnWaveRecorderStarted(Int64 id)
        {
            NotifyRecordStartListeners();
        }

        protected virtual void OnWaveRecorderFrameFinished(Int64 id, ref RECORDER_EVENT e)
        {
            // The try keeps exceptions from the copy or from listeners from propagating back into
            // the native caller; they are logged instead.
            try
            {
                // Copies bufferLength bytes out of native memory into a new managed array, so
                // listeners get a managed buffer rather than the native pointer.
                byte[] buffer = new byte[e.bufferLength];
                System.Runtime.InteropServices.Marshal.Copy(e.pBuffer, buffer, 0, buffer.Length);

                NotifyRecordFrameFinishedListeners(new WaveInDeviceEventArgs(buffer));
            }
            catch (Exception exc)
            {
                Logger.WriteLog(exc.Message, Logger.LogLevel.ERROR);
                Logger.WriteLog(exc.StackTrace, Logger.LogLevel.ERROR);
            }
        }

        /// <summary>
        /// Hands listeners the frame id native code reports, so they can tell which buffer finished
        /// playing.
        /// </summary>
        protected virtual void OnWavePlayFrameFinished(Int64 id, [Out] UInt32 frameId)
        {
            NotifyPlayFrameFinishedListeners(new WaveOutDeviceEventArgs(frameId));
        }

        /// <summary>
        /// Lets native code fill a 10000-char buffer with device names joined by ';'; devArraySize
        /// goes in as the buffer size and is then used as the number of chars to read back. The
        /// native result code is returned as is.
        /// </summary>
        public static UInt32 QuerySoundDevices(eConfig config, ref string[] devices)
        {
            //Create separator
            char sep = ';';
            char[] data = new char[10000];
            int devArraySize = data.Length;
            UInt32 err = WinMMAPI.MMSYSERR_NOERROR;
            unsafe
            {
                fixed (char* c = &data[0])
                {
                    err = AudioApi.QuerySoundDevices(config, sep, c, ref devArraySize);
                }
            }

            if (err > WinMMAPI.MMSYSERR_NOERROR)
            {
                // Split turns "A;B" into two names; a trailing separator would add an empty last
                // entry.
                devices = new String(data, 0, devArraySize).Split(new char[] { sep });
            }
            return err;
        }

        /// <summary>
        /// Returns an empty string when creation failed; otherwise native code fills up to 255
        /// chars and sets length to the count used.
        /// </summary>
        public String Name
        {
            get
            {
                string name = "";
                if (_id > 0)
                {
                    unsafe
                    {
                        char[] data = new char[255];
                        fixed (char* c = &data[0])
                        {
                            int length = data.Length;
                            AudioApi.GetName(_id, c, ref length);
                            name = new String(data, 0, length);
                        }
                    }
                }

                return name;
            }
        }

        /// <summary>
        /// Converts a tone's samples to little-endian 16-bit bytes. For example, 800 samples become
        /// 1600 bytes. Returns null for any character outside 0-9, * and #, and when the device was
        /// not created (Init never built the tables).
        /// </summary>
        public byte[] GetDtmfBuffer(char digit, bool isLong)
        {
            short[] buffer = null;

            // Both tables use the same digit indexing below.
            short[][] dtmf = isLong ? _longDTMF : _standardDTMF;
            if (dtmf == null)
                return null;

            // Keypad order: digits 1 to 9 use entries 0 to 8, 0 uses 9, * uses 10 and # uses 11;
            // for example '5' reads entry 4.
            switch (digit)
            {
                case '1':
                    buffer = dtmf[0];
                    break;
                case '2':
                    buffer = dtmf[1];
                    break;
                case '3':
                    buffer = dtmf[2];
                    break;
                case '4':
                    buffer = dtmf[3];
                    break;
                case '5':
                    buffer = dtmf[4];
                    break;
                case '6':
                    buffer = dtmf[5];
                    break;
                case '7':
                    buffer = dtmf[6];
                    break;
                case '8':
                    buffer = dtmf[7];
                    break;
                case '9':
                    buffer = dtmf[8];
                    break;
                case '0':
                    buffer = dtmf[9];
                    break;
                case '*':
                    buffer = dtmf[10];
                    break;
                case '#':
                    buffer = dtmf[11];
                    break;
            }

            if (buffer != null)
            {
                byte[] buf = new byte[buffer.Length * sizeof(short)];
                int offset = 0;
                int index = 0;
                // offset counts samples and index counts bytes, so sample k lands at bytes 2k and
                // 2k+1.
                while (offset < buffer.Length)
                {
                    unsafe
                    {
                        fixed (byte* bPtr = &buf[index])
                        {
                            *((short*)bPtr) = buffer[offset];
                        }
                    }
                    offset++;
                    index += sizeof(short);
                }
                return buf;
            }
            return null;
        }

        /// <summary>
        /// PlayDtmf and PlayLongDtmf leave the device format as it is, so tones play in the format
        /// last set; an unknown digit returns false without calling Play.
        /// </summary>
        public bool PlayDtmf(char digit)
        {
            byte[] buffer = GetDtmfBuffer(digit, false);
            return buffer != null && Play(buffer);
        }

        public bool PlayLongDtmf(char digit)
        {
            byte[] buffer = GetDtmfBuffer(digit, true);
            return buffer != null && Play(buffer);
        }


        /// <summary>
        /// Static and needs no device: returns the bytes after the 44-byte header, or logs and
        /// returns null if the file cannot be read.
        /// </summary>
        public static byte[] ExtractPcmData(String fileName)
        {
            try
            {
                byte[] bufWave = null;
                using (BufferedStream inStream = new BufferedStream(File.OpenRead(fileName)))
                {
                    bufWave = new byte[inStream.Length];
                    inStream.Read(bufWave, 0, bufWave.Length);
                }

                // Unlike SetAudioFormat this accepts exactly 44 bytes, returning an empty array;
                // shorter files return null.
                if (bufWave != null && bufWave.Length >= WinMMAPI.WF_OFFSET_DATA)
                {
                    byte[] buffer = new byte[bufWave.Length - WinMMAPI.WF_OFFSET_DATA];
                    Util.CopyArray(bufWave, WinMMAPI.WF_OFFSET_DATA, buffer, 0, buffer.Length);
                    return buffer;
                }
            }
            catch (Exception exc)
            {
                Logger.WriteLog(exc.Message, Logger.LogLevel.ERROR);
                Logger.WriteLog(exc.StackTrace, Logger.LogLevel.ERROR);
            }

            return null;
        }
        #endregion
    }

    public class WavePlayerRecorderException : Exception
    {
        public WavePlayerRecorderException() { }
    }
}

/*
 * Plays a recorded capture file into the grabber's streaming pipeline in place of a live device.
 * SetMedia commands open, seek or close a CaptureFileReader picked by CaptureFileReaderFactory,
 * and each tick of the inherited capture timer reads one stored frame. Image frames are decoded to
 * an Image and passed to DistributeFrame, and PCM frames go raw to DistributeAudio. The reader is
 * shared state guarded by the inherited _lock, which ticks, SetMedia and StopReader all take, so a
 * tick never sees the reader swapped mid-read. After the base start the sound recorder is stopped,
 * and the audio distributed here comes from PCM frames read from the file.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Drawing.Drawing2D;
using System.Timers;

using FenviVo.Net;
using FenviVo.Events;
using FenviVo.Generic;
using FenviVo.Common;
using FenviVo.Audio;

using Timer = System.Timers.Timer;

namespace FenviVo.Grabber
{
    internal class FileFrameEncoder : FrameEncoder
    {
        // protected members
        protected CaptureFileReader _reader = null;

        #region constructor
        public FileFrameEncoder(Grabber owner)
            : base(owner)
        {
        }
        #endregion constructor

        #region overridden methods
        public override bool Start(string device,
            IPEndPoint ep,
            int mediaBasePort,
            eTransport transport,
            bool serverMode,
            string user)
        {
            bool result = base.Start(device, ep, mediaBasePort, transport, serverMode, user);
            // Runs after base.Start, and the base start's result is returned unchanged even though
            // the recorder is stopped afterwards.
            StopSoundRecorder();
            return result;
        }

        public override void Stop()
        {
            // The reader is closed before the base stop, and the aborted state for file mode is
            // reported after both.
            this.StopReader();
            base.Stop();
            NotifyStateEventListeners(new GrabberStateEventArgs(eGrabberMode.file, eGrabberState.aborted));
        }
        #endregion overridden methods

        #region frame capturing
        protected override void OnCaptureTimer(object source, ElapsedEventArgs eea)
        {
            // A tick that arrives once _captureTimer is null does nothing.
            if (_captureTimer == null)
            {
                return;
            }

            lock (_lock)
            {
                // With no comm handler, or a failed ping, the whole tick is skipped and no frame
                // is read.
                if (!KeepProxyPinged(eGrabberMode.file))
                {
                    return;
                }

                try
                {
                    // With no reader, or one that is inactive, the tick ends here, but the timer
                    // keeps running and keeps pinging between files.
                    if (_reader == null || !_reader.IsActive)
                    {
                        // capturing ended, proceed ending file streaming
                        return;
                    }

                    // capturing in progress

                    Frame frame = _reader.ReadNext();
                    // The video timestamp is CurrentFrame minus ReadAudioFrames, e.g. 120 - 40 =
                    // 80, while audio is stamped with CurrentFrame alone. A null frame is sent
                    // first, and then the reader is stopped so later ticks go idle.
                    if (frame == null)
                    {
                        // the file ended
                        DistributeFrame(null, (long)(_reader.CurrentFrame - _reader.ReadAudioFrames));
                        _reader.Stop();
                        return;
                    }

                    // A format other than bmp, jpeg, png and pcm matches no case, so that frame is
                    // dropped and playback goes on.
                    switch (frame.Codec)
                    {
                        case eFrameFormat.bmp:
                        case eFrameFormat.jpeg:
                        case eFrameFormat.png:
                            {
                                // If a frame's bytes do not decode, playback ends the same way as
                                // at end of file: a null frame is sent and the reader is stopped.
                                Image image = Util.ByteArray2Image(frame.Data);
                                if (image == null)
                                {
                                    // end of streaming due to error
                                    DistributeFrame(null, (long)(_reader.CurrentFrame - _reader.ReadAudioFrames));
                                    _reader.Stop();
                                    return;
                                }
                                DistributeFrame(image, (long)(_reader.CurrentFrame - _reader.ReadAudioFrames));
                                break;
                            }
                        case eFrameFormat.pcm:
                            {
                                DistributeAudio(frame.Data, (long)_reader.CurrentFrame);
                                break;
                            }
                    }
                }
                catch (Exception e)
                {
                    // The error is logged and reported as an error state, but the reader stays
                    // open, so the next tick calls ReadNext again.
                    Logger.WriteLog(String.Format("FileFrameEncoder: {0}", e.Message), Logger.LogLevel.ERROR);
                    Logger.WriteLog(e.StackTrace, Logger.LogLevel.ERROR);
                    NotifyStateEventListeners(new GrabberStateEventArgs(eGrabberMode.file, eGrabberState.error, e.Message));
                }
            }
        }

        protected bool StartReader(string file)
        {
            // Any open reader is closed first. A null from the factory or a false from Start makes
            // this return false.
            StopReader();
            _reader = CaptureFileReaderFactory.GetInstance(file);
            return _reader != null && _reader.Start(file);
        }

        protected void StopReader()
        {
            // Under the tick's lock, so a tick never finds the reader gone halfway.
            lock (_lock)
            {
                if (_reader != null)
                {
                    _reader.Stop();
                    _reader = null;
                }
            }
        }

        public bool SetMedia(string device, ePlayerCommand command, long position)
        {
            Logger.WriteLog(String.Format("FILE READER received: {0}/{1}", command, position), Logger.LogLevel.INFO);
            // Holding _lock keeps ticks out while the reader is replaced or moved. StartReader's
            // StopReader takes the same lock again, which Monitor allows on the thread that
            // already owns it.
            lock (_lock)
            {
                switch (command)
                {
                    case ePlayerCommand.play:
                        if (StartReader(device))
                        {
                            // The file plays at its own frame rate.
                            SetFrameRate(_reader.FrameRate);
                            // Seeks to position only when the frames after it, divided by
                            // FrameRate with integer division, exceed 10; otherwise playback
                            // restarts at frame 1. E.g. with 3000 frames at 25, position 2500
                            // leaves 500/25 = 20 and is kept, while 2780 leaves 220/25 = 8 and
                            // gives 1.
                            _reader.CurrentFrame = (ulong)(((ulong)(_reader.FramesCount - position) / (ulong)_reader.FrameRate) > 10 ? position : 1);
                            Logger.WriteLog("FILE READER started", Logger.LogLevel.INFO);
                            return true;
                        }
                        return false;
                    // Both stop and end close the reader; only stop logs it.
                    case ePlayerCommand.stop:
                        StopReader();
                        Logger.WriteLog("FILE READER stopped", Logger.LogLevel.INFO);
                        return true;
                    case ePlayerCommand.end:
                        StopReader();
                        return true;
                    case ePlayerCommand.set_position:
                        // An active reader is only moved, by the same rule as play. Otherwise the
                        // file is opened and starts at frame 1, whatever position was asked for.
                        if (_reader != null && _reader.IsActive)
                        {
                            _reader.CurrentFrame = (ulong)(((ulong)(_reader.FramesCount - position) / (ulong)_reader.FrameRate) > 10 ? position : 1);
                            Logger.WriteLog(String.Format("FILE READER set pos: {0}", _reader.CurrentFrame), Logger.LogLevel.INFO);
                            return true;
                        }
                        else if (StartReader(device))
                        {
                            SetFrameRate(_reader.FrameRate);
                            _reader.CurrentFrame = 1;
                            Logger.WriteLog(String.Format("FILE READER started and set pos: {0}", _reader.CurrentFrame), Logger.LogLevel.INFO);
                            return true;
                        }
                        return false;
                    default:
                        break;
                }
            }

            // Commands not handled above return false.
            return false;
        }
        #endregion frame capturing

        #region obtaining message from monitoring client
        protected override void OnNetEvent(object sender, NetEventArgs e)
        {
            // End-of-session closes the file before the base handles the message; every other
            // message goes straight to the base.
            switch (NetMessage.ExtractID(e.Data))
            {
                case NetMessage.ID_MOBILE_END_OF_VIDEO_SESSION: // close streaming
                    StopReader();
                    base.OnNetEvent(sender, e);
                    return;
                default:
                    base.OnNetEvent(sender, e);
                    return;
            }
        }
        #endregion obtaining message from monitoring client
    }
}

/*
 * Decides for each frame of 16-bit PCM whether voice is active, by comparing the frame's peak
 * absolute sample against a threshold. The threshold comes from the caller's input level and from
 * a valley level kept in a FrameHistory, which receives each frame after the decision is made.
 * Silent frames only report silence once no active frame has been seen for the silence delay, so
 * short pauses stay active. PureActivity exposes the raw per-frame result.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace FenviVo.Audio
{
    public class VAD
    {
        private float       _inputLevelPercent;
        private TimeSpan    _frameTime;
        private TimeSpan    _timeSinceLastActive;
        private TimeSpan    _silenceDelay;
        private FrameHistory _frameHistory = null;
        private eAudioActivity _pureActivity = eAudioActivity.aActive;
        
        public VAD(int sampleRate)
        {
            _frameHistory = new FrameHistory(5.0, sampleRate);
            _timeSinceLastActive = TimeSpan.FromSeconds(0);
            _frameTime = TimeSpan.FromSeconds(0);
            _silenceDelay = TimeSpan.FromSeconds(0.7);
        }

        public static void VADLog(string message)
        {
        }

        /// <summary>
        /// Reads the frame as little-endian 16-bit samples and ignores an odd trailing byte. The
        /// absolute value is taken as an int, so -32768 becomes 32768 and is then clamped to 32767.
        /// A null frame or a read error returns 0.
        /// </summary>
        public static short GetBuffMaxLevel(byte[] frame)
        {
            int idx = 0;
            BinaryReader monoDataReader = null;

            try
            {
                int buffMaxLevel = 0;
                monoDataReader = new BinaryReader(new MemoryStream(frame, 0, frame.Length));
                for (idx = 0; idx < frame.Length / 2; idx++)
                {
                    short sample = monoDataReader.ReadInt16();
                    if (Math.Abs((int)sample) > buffMaxLevel)
                    {
                        buffMaxLevel = Math.Abs((int)sample);
                    }
                }

                monoDataReader.Close();
                return (short)Math.Min(buffMaxLevel, (int)Int16.MaxValue);
            }
            catch (Exception)
            {
                return (0);
            }
        }

        /// <summary>
        /// Process the VAD
        /// </summary>
        /// <param name="frame"></param>
        /// <param name="inputLevelPercent"></param>
        /// <returns></returns>
        public eAudioActivity Process(byte[] frame, float inputLevelPercent)
        {
            Frame    result = new Frame();
            _inputLevelPercent = inputLevelPercent;
            int dynamicThreshold = 0;
            short threshold;
            short staticThreshold;

            // The threshold is the lower of the static and the valley-based value, except that a
            // zero valley always selects the static one. At an input level of 0.5 the static value
            // is 132, and a valley of 50 gives 90, so 90 is used.
            staticThreshold = (short)((220.0f * _inputLevelPercent) + 22.0f);
            dynamicThreshold = (int)(_frameHistory.RecentValleyLevel * 1.8);
            if (_frameHistory.RecentValleyLevel == 0 || dynamicThreshold > staticThreshold)
            {
                threshold = staticThreshold;
            }
            else
            {
                threshold = (short)dynamicThreshold;
            }

            result.maxLevel = VAD.GetBuffMaxLevel(frame);
            result.lengthBytes = frame.Length;
            _frameTime = _frameTime + _frameHistory.BytesToTime(result.lengthBytes);
            VAD.VADLog(String.Format("[{0}] ", _frameTime));
            VAD.VADLog("recent valley level = " + _frameHistory.RecentValleyLevel +
                       " , static threshold = " + staticThreshold +
                       " , threshold = " + threshold +
                       " , max level = " + result.maxLevel +
                       " , silenceDelay = " + _silenceDelay +
                       " , timeSinceLastActive = " + _timeSinceLastActive +
                       " , recordingLevelPercent = " +  _inputLevelPercent);

            result.activity = (result.maxLevel > threshold) ? eAudioActivity.aActive : eAudioActivity.aSilent;

            // decide activity using additional filter considering statistics
            eAudioActivity activity = eAudioActivity.aActive;
            // With 20 ms frames, silent frames after activity still report active until the
            // counter reaches 0.7 s, so the 36th silent frame is the first to return silent. A
            // frame whose peak is exactly 0 is silent at once.
            if (result.activity != eAudioActivity.aActive)
            {
                // if there is no sounds or we haven't got activity during
                // _silenceDelay time then set state to silence
                if ((result.maxLevel == 0) || (_timeSinceLastActive >= _silenceDelay))
                {
                    activity = eAudioActivity.aSilent;
                }
                _timeSinceLastActive = _timeSinceLastActive + _frameHistory.BytesToTime(result.lengthBytes);
            }
            else
            {
                _timeSinceLastActive = TimeSpan.FromSeconds(0);
            }

            // Updated only after this frame has been judged, so the frame affects only the valley
            // used for later frames.
            _frameHistory.UpdateHistory(result);

            _pureActivity = result.activity;
            
            return (activity);
        }

        public eAudioActivity PureActivity
        {
            get { return (_pureActivity); }
        }
    }
}

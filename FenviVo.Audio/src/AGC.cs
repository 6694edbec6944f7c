/*
 * Runs each 16-bit audio frame through voice activity detection, optional noise reduction, and
 * automatic gain control that pulls frame peaks toward a target level. Process first delays the
 * input through a latency buffer sized by the noise reducer's latency, and reads the microphone
 * volume ratio from the system mixer. It classifies the delayed bytes with VAD and then either
 * scales the frame or gates it. ProcessAGC records every frame in FrameHistory and derives a gain
 * from the recent peak level. The gain is smoothed across frames and capped so that no single
 * frame's peak overshoots the target. A null return means the frame is suppressed.
 */
using System;
using System.Collections;
using System.IO;

namespace FenviVo.Audio
{
    public class AGC
    {
        /// <summary>
        /// Asymmetric smoothing weights used by SmoothFactor.
        /// </summary>
        const double ALPHA_INC = 0.3;
        const double ALPHA_DEC = 0.7;
        /// <summary>
        /// Scaled by the recording volume ratio, so at 50% volume the threshold is 10.
        /// </summary>
        const short _normalizingThreshold = 20;
        /// <summary>
        /// Upper bound on any gain applied.
        /// </summary>
        const int MAX_FACTOR = 1000;

        // mixer line and control identifiers of the microphone recording volume
        const uint MIXERLINE_COMPONENTTYPE_DST_WAVEIN = 7;
        const uint MIXERLINE_COMPONENTTYPE_SRC_MICROPHONE = 0x1003;
        const uint MIXERCONTROL_CONTROLTYPE_VOLUME = 0x50030001;

        int _frameSize;
        int _sampleRate;
        TimeSpan _frameSpan;
        TimeSpan _timeSinceLastVolumeChange;
        Mixer _mixer;
        bool _enabled = false;
        /// <summary>
        /// Target peak amplitude that gain aims for.
        /// </summary>
        short _normalizedLevel = 25000;
        bool _vadEnabled = false;
        NR _nr = null;
        bool _nrEnabled = true;
        VAD _vad = null;
        float _recordingLevelPercent = 0f;
        /// <summary>
        /// Consecutive active frames whose peak fell below the scaled threshold.
        /// </summary>
        short _framesSinceLastNormalizable = 0;
        /// <summary>
        /// Smoothed gain carried from frame to frame.
        /// </summary>
        double _lastFactor = 1.0;
        FrameHistory _frameHistory = null;
        int _silenceDelayFrames = 0;
        short _maxSilenceThreshold = 2000;
        ArrayList _latencyBuff = null;
        bool _isFirstFrame = true;

        public AGC(int frameSize, int sampleRate)
        {
            _frameSize = frameSize;
            _sampleRate = sampleRate;
            _nr = new NR(_frameSize, _sampleRate, 10);
            _vad = new VAD(_sampleRate);
            _frameHistory = new FrameHistory(2.0, _sampleRate);
            // Example: at 16000 Hz, 400 ms is 12800 bytes, so 640-byte frames give 20 frames, with
            // integer division truncating.
            _silenceDelayFrames = _frameHistory.TimeToBytes(TimeSpan.FromMilliseconds(400.0)) / _frameSize;
            _latencyBuff = new ArrayList();
            _frameSpan = _frameHistory.BytesToTime(_frameSize);
            _timeSinceLastVolumeChange = TimeSpan.MaxValue;
            _mixer = new Mixer(0);
        }

        private void OnThresholdChanged(short threshold)
        {
            _maxSilenceThreshold = threshold;
        }

        /// <summary>
        /// Active frames take full gain when VAD's pure activity is active. Recently loud frames
        /// get gain smoothed toward 1, and frames quiet for too long pass unchanged. Inactive
        /// frames return null when VAD gating is on.
        /// </summary>
        private byte[] ProcessAGC(byte[] frame, eAudioActivity audioActivity)
        {
            byte[] result = null;
            Frame currentFrame = new Frame();
            currentFrame.maxLevel = VAD.GetBuffMaxLevel(frame);
            currentFrame.lengthBytes = frame.Length;
            currentFrame.activity = audioActivity;
            _frameHistory.UpdateHistory(currentFrame);

            if (audioActivity == eAudioActivity.aActive)
            {
                if (currentFrame.maxLevel >= _normalizingThreshold * _recordingLevelPercent)
                {
                    _framesSinceLastNormalizable = 0;
                }
                else
                {
                    _framesSinceLastNormalizable++;
                }

                CalculateIndividualFactor(currentFrame.maxLevel);
                // Example: target 25000 and recent peak 5000 give a factor of 5.
                double factor = CalculateFactor(currentFrame.maxLevel);

                if (_vad.PureActivity == eAudioActivity.aActive)
                {
                    factor = SmoothFactor(factor, currentFrame.maxLevel);
                    result = NormalizeFrame(frame, factor);
                }
                else if (_framesSinceLastNormalizable < _silenceDelayFrames)
                {
                    factor = SmoothFactor(1.0, currentFrame.maxLevel);
                    result = NormalizeFrame(frame, factor);
                }
                else
                {
                    // Resets the gain, then SmoothFactor keeps it at the lesser of 1 and this
                    // frame's own factor.
                    _lastFactor = 1.0;
                    SmoothFactor(1.0, currentFrame.maxLevel);
                    result = frame;
                }
            }
            else
            {
                // Inactive frames still pull the smoothed gain toward 1.
                SmoothFactor(1.0, currentFrame.maxLevel);
                if (!_vadEnabled)
                {
                    result = frame;
                }
            }

            return result;
        }

        protected int GetLatencyInBytes()
        {
            if (!_nrEnabled)
            {
                return 0;
            }
            return _nr.GetLatencyInBytes();
        }

        /// <summary>
        /// On the first frame it emits frameSize minus latency bytes, so output lags by latency
        /// bytes. Example: with 640 and 160 it emits 480 first, then 640 per call while 160 stay
        /// buffered.
        /// </summary>
        protected byte[] GetLatencyBytes(byte[] newBytes)
        {
            byte[] result;
            int latency = GetLatencyInBytes();
            if (latency > 0)
            {
                _latencyBuff.AddRange(newBytes);
                if (_isFirstFrame)
                {
                    int count = _frameSize - latency;
                    result = (byte[])_latencyBuff.GetRange(0, count).ToArray(typeof(byte));
                    _latencyBuff.RemoveRange(0, count);
                    _isFirstFrame = false;
                }
                else
                {
                    int count = Math.Min(_frameSize, _latencyBuff.Count);
                    result = (byte[])_latencyBuff.GetRange(0, count).ToArray(typeof(byte));
                    _latencyBuff.RemoveRange(0, count);
                }
            }
            else
            {
                result = newBytes;
            }
            return result;
        }

        public byte[] Process(byte[] frameBytes)
        {
            byte[] processed = null;
            byte[] output = null;
            // Delayed bytes feed VAD, and NR receives the undelayed input.
            byte[] delayed = GetLatencyBytes(frameBytes);

            // Mixer volume is re-read every frame.
            _recordingLevelPercent = (float)RecordingVolume / (float)MaxRecordingVolume;
            eAudioActivity activity = _vad.Process(delayed, _recordingLevelPercent);

            if (_nrEnabled)
            {
                processed = _nr.Process(frameBytes);
            }
            else
            {
                processed = delayed;
            }

            if (_enabled)
            {
                output = ProcessAGC(processed, activity);
            }
            else
            {
                // Without AGC, null marks a frame suppressed by VAD gating.
                output = (_vadEnabled && activity != eAudioActivity.aActive) ? null : processed;
            }

            VAD.VADLog(" , avg level\t= " + _frameHistory.RecentAverageLevel + "\n");
            return output;
        }

        /// <summary>
        /// Samples are little-endian Int16. Gains within 0.1 of 1 return the same array, not a
        /// copy. A trailing odd byte stays zero in the result.
        /// </summary>
        protected static byte[] NormalizeFrame(byte[] frame, double factor)
        {
            byte[] result;
            if (Math.Abs(factor - 1.0) < 0.1)
            {
                result = frame;
            }
            else
            {
                result = new byte[frame.Length];
                BinaryReader reader = new BinaryReader(new MemoryStream(frame));
                BinaryWriter writer = new BinaryWriter(new MemoryStream(result, true));
                for (int i = 0; i < frame.Length / 2; i++)
                {
                    short sample = reader.ReadInt16();
                    writer.Write((short)(sample * factor));
                }
                reader.Close();
                writer.Close();
            }
            return result;
        }

        protected double CalculateIndividualFactor(short newLevel)
        {
            // Gain that would bring this frame's peak exactly to the target.
            return (double)_normalizedLevel / (double)newLevel;
        }

        protected double CalculateFactor(short newLevel)
        {
            double factor = (double)_normalizedLevel / (double)_frameHistory.RecentPeakLevel;
            VAD.VADLog(" , recent peak = " + _frameHistory.RecentPeakLevel);
            return factor;
        }

        /// <summary>
        /// Falling gain follows fast (0.7 new, 0.3 old) and rising gain follows slowly (0.3 new,
        /// 0.7 old). Example: last 2 and target 5 give 2.9; a peak of 10000 caps it at 2.5.
        /// </summary>
        protected double SmoothFactor(double factor, short frameMaxLevel)
        {
            VAD.VADLog("factor = " + factor + " , lastFactor = " + _lastFactor);
            if (factor < _lastFactor)
            {
                _lastFactor = factor * ALPHA_DEC + _lastFactor * (1 - ALPHA_DEC);
            }
            else
            {
                _lastFactor = factor * ALPHA_INC + _lastFactor * ALPHA_DEC;
            }
            double individualFactor = CalculateIndividualFactor(frameMaxLevel);
            _lastFactor = Math.Min(_lastFactor, Math.Min(individualFactor, (double)MAX_FACTOR));
            VAD.VADLog(" , new factor = " + _lastFactor);
            VAD.VADLog(" , new level = " + (short)(_lastFactor * frameMaxLevel));
            return _lastFactor;
        }

        public short NormalizedLevel
        {
            get
            {
                return _normalizedLevel;
            }
            set
            {
                _normalizedLevel = value;
            }
        }

        /// <summary>
        /// Stored as whole frames, so a set value reads back truncated.
        /// </summary>
        public TimeSpan SilencingDelay
        {
            get
            {
                return _frameHistory.BytesToTime(_silenceDelayFrames * _frameSize);
            }
            set
            {
                _silenceDelayFrames = _frameHistory.TimeToBytes(value) / _frameSize;
            }
        }

        /// <summary>
        /// Setting also switches noise reduction, the only way NREnabled changes.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                _enabled = _nrEnabled = value;
            }
        }

        public bool VADEnabled
        {
            get
            {
                return _vadEnabled;
            }
            set
            {
                _vadEnabled = value;
            }
        }

        public bool NREnabled
        {
            get
            {
                return _nrEnabled;
            }
        }

        /// <summary>
        /// Reads the microphone volume control on the wave-in line of mixer 0.
        /// </summary>
        public ushort RecordingVolume
        {
            get
            {
                return (ushort)Mixer.GetMixerControlValue(0, MIXERLINE_COMPONENTTYPE_DST_WAVEIN, MIXERLINE_COMPONENTTYPE_SRC_MICROPHONE, MIXERCONTROL_CONTROLTYPE_VOLUME);
            }
            set
            {
                Mixer.SetMixerControlValue(0, MIXERLINE_COMPONENTTYPE_DST_WAVEIN, MIXERLINE_COMPONENTTYPE_SRC_MICROPHONE, MIXERCONTROL_CONTROLTYPE_VOLUME, value);
            }
        }

        public ushort MaxRecordingVolume
        {
            get
            {
                return (ushort)Mixer.GetMixerControlMaxValue(0, MIXERLINE_COMPONENTTYPE_DST_WAVEIN, MIXERLINE_COMPONENTTYPE_SRC_MICROPHONE, MIXERCONTROL_CONTROLTYPE_VOLUME);
            }
        }
    }
}

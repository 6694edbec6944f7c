/*
 * Tracks level statistics of a sequence of frames, measuring time from byte counts at two bytes
 * per sample rather than from a clock. UpdateHistory must be called once per frame in stream
 * order; it stamps each frame's start time. It keeps a rolling window of frames to maintain the
 * average of their peak levels. Beside the window it keeps a recent peak and a recent valley, each
 * with a secondary candidate. A candidate replaces its primary once that primary ages past its
 * expiry: 20% of the window for peaks and a fixed 3 s for valleys.
 */
using System;
using System.Collections;

namespace FenviVo.Audio
{
    public class FrameHistory
    {
        TimeSpan _lastActiveFrameTime;
        TimeSpan _timeSincePeakLevel;
        TimeSpan _timeSinceSecondaryPeakLevel;
        TimeSpan _peakExpiration;
        TimeSpan _timeSinceValleyLevel;
        TimeSpan _timeSinceSecondaryValleyLevel;
        TimeSpan _valleyExpirationDuration;
        double _recentAverageLevel;
        TimeSpan _storedFrameSpan;
        TimeSpan _dataSpanToRemember;
        TimeSpan _lastFrameEndTime;
        int _sampleRate;
        /// <summary>
        /// Starts at short.MaxValue and is overwritten by the first frame.
        /// </summary>
        short _lastFrameLevel = short.MaxValue;
        short _recentPeakLevel = 0;
        short _secondaryPeakLevel = 0;
        short _recentValleyLevel = short.MaxValue;
        short _secondaryValleyLevel = 0;
        Queue _recentFrameLevels = null;

        /// <summary>
        /// Example: a 2.0 s history gives a peak expiry of 0.4 s.
        /// </summary>
        public FrameHistory(double historyLengthSecs, int sampleRate)
        {
            _sampleRate = sampleRate;
            _dataSpanToRemember = TimeSpan.FromSeconds(historyLengthSecs);
            _peakExpiration = TimeSpan.FromSeconds(_dataSpanToRemember.TotalSeconds * 0.2);
            _valleyExpirationDuration = TimeSpan.FromSeconds(3.0);
            _recentFrameLevels = new Queue();
            _lastActiveFrameTime = TimeSpan.FromSeconds(0.0);
            _lastFrameEndTime = TimeSpan.FromSeconds(0.0);
            _storedFrameSpan = TimeSpan.FromSeconds(0.0);
            // Any first frame exceeds short.MinValue, so it becomes the peak.
            _recentPeakLevel = short.MinValue;
            _recentValleyLevel = short.MaxValue;
        }

        public void UpdateHistory(Frame frame)
        {
            // Frames are laid end to end in stream time, with no gaps.
            frame.frameStartTime = _lastFrameEndTime;
            _lastFrameEndTime = frame.frameStartTime + BytesToTime(frame.lengthBytes);
            if (frame.activity == eAudioActivity.aActive)
            {
                _lastActiveFrameTime = _lastFrameEndTime;
            }
            _lastFrameLevel = frame.maxLevel;
            UpdateAverageLevel(frame);
            UpdatePeakLevels(frame);
            UpdateValleyLevels(frame);
        }

        /// <summary>
        /// TimeSpan.MinValue marks that no secondary candidate exists yet. The first frame after a
        /// new peak becomes the secondary. When the primary expires, the secondary is promoted
        /// along with its age.
        /// </summary>
        private void UpdatePeakLevels(Frame frame)
        {
            if (frame.maxLevel > _recentPeakLevel)
            {
                _recentPeakLevel = frame.maxLevel;
                _timeSincePeakLevel = TimeSpan.FromSeconds(0.0);
                _timeSinceSecondaryPeakLevel = TimeSpan.MinValue;
            }
            else
            {
                _timeSincePeakLevel += BytesToTime(frame.lengthBytes);
                if (_timeSinceSecondaryPeakLevel == TimeSpan.MinValue || frame.maxLevel > _secondaryPeakLevel)
                {
                    _secondaryPeakLevel = frame.maxLevel;
                    _timeSinceSecondaryPeakLevel = TimeSpan.FromSeconds(0.0);
                }
                else
                {
                    _timeSinceSecondaryPeakLevel += BytesToTime(frame.lengthBytes);
                }
            }

            if (_timeSincePeakLevel > _peakExpiration)
            {
                _recentPeakLevel = _secondaryPeakLevel;
                _timeSincePeakLevel = _timeSinceSecondaryPeakLevel;
                _timeSinceSecondaryPeakLevel = TimeSpan.MinValue;
            }
        }

        private void UpdateValleyLevels(Frame frame)
        {
            // Valleys track the running average, not single frame peaks.
            if (_recentAverageLevel < _recentValleyLevel)
            {
                _recentValleyLevel = (short)_recentAverageLevel;
                _timeSinceValleyLevel = TimeSpan.FromSeconds(0.0);
                _timeSinceSecondaryValleyLevel = TimeSpan.MinValue;
            }
            else
            {
                _timeSinceValleyLevel += BytesToTime(frame.lengthBytes);
                if (_timeSinceSecondaryValleyLevel == TimeSpan.MinValue || _recentAverageLevel < _secondaryValleyLevel)
                {
                    _secondaryValleyLevel = (short)_recentAverageLevel;
                    _timeSinceSecondaryValleyLevel = TimeSpan.FromSeconds(0.0);
                }
                else
                {
                    _timeSinceSecondaryValleyLevel += BytesToTime(frame.lengthBytes);
                }
            }

            if (_timeSinceValleyLevel > _valleyExpirationDuration)
            {
                _recentValleyLevel = _secondaryValleyLevel;
                _timeSinceValleyLevel = _timeSinceSecondaryValleyLevel;
                _timeSinceSecondaryValleyLevel = TimeSpan.MinValue;
            }
        }

        /// <summary>
        /// Frames leave while stored time is at least the window, so the kept span stays below it.
        /// The mean updates from the old sum. Example: average 1000 over 4 frames plus a new 2000
        /// with none removed gives (4000 + 2000) / 5 = 1200.
        /// </summary>
        private void UpdateAverageLevel(Frame frame)
        {
            int previousCount = _recentFrameLevels.Count;
            _recentFrameLevels.Enqueue(frame);
            _storedFrameSpan += BytesToTime(frame.lengthBytes);

            int removedLevels = 0;
            while (_storedFrameSpan >= _dataSpanToRemember)
            {
                Frame oldFrame = (Frame)_recentFrameLevels.Dequeue();
                _storedFrameSpan -= BytesToTime(oldFrame.lengthBytes);
                removedLevels += oldFrame.maxLevel;
            }

            _recentAverageLevel = (_recentAverageLevel * previousCount + frame.maxLevel - removedLevels) / _recentFrameLevels.Count;
        }

        public TimeSpan BytesToTime(int byteNum)
        {
            // Example: 640 bytes at 16000 Hz is 0.02 s.
            return TimeSpan.FromSeconds((double)byteNum / (double)(2 * _sampleRate));
        }

        public int TimeToBytes(TimeSpan time)
        {
            // Truncates fractional bytes.
            return (int)(_sampleRate * time.TotalSeconds * 2.0);
        }

        public short LastFrameLevel
        {
            get
            {
                return _lastFrameLevel;
            }
        }

        public TimeSpan TimeSinceLastActiveFrame
        {
            get
            {
                // Measured in stream time built from byte counts.
                return _lastFrameEndTime - _lastActiveFrameTime;
            }
        }

        public short RecentPeakLevel
        {
            get
            {
                return _recentPeakLevel;
            }
        }

        public short RecentValleyLevel
        {
            get
            {
                return _recentValleyLevel;
            }
        }

        public double RecentAverageLevel
        {
            get
            {
                return _recentAverageLevel;
            }
        }

        public TimeSpan ValleyExpirationDuration
        {
            get
            {
                return _valleyExpirationDuration;
            }
        }
    }
}

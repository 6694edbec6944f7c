/*
 * Event arguments that carry the id of a wave-out frame and include it in their ToString text.
 */
using System;

using FenviVo.Events;

namespace FenviVo.Audio
{
    #region WaveOutDeviceEventArgs
    public class WaveOutDeviceEventArgs : EventArgs
    {
        private UInt32 _frameId = 0;

        public WaveOutDeviceEventArgs(UInt32 frameId)
        {
            _frameId = frameId;
        }

        public override string ToString()
        {
            return "WaveOutDeviceEvent - " + _frameId;
        }

        public UInt32 FrameId
        {
            get { return _frameId; }
        }
    };
    #endregion
}

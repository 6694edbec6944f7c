using System;

using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Grabber
{
    // Define a class to hold custom event info
    public class FrameEncoderEventArgs : EventArgs
    {
        private eType _type = eType.frame;
        /// <summary>
        /// Stays null when built from the type alone; ToString then prints e.g. "end_of_stream/".
        /// </summary>
        private object _data = null;

        public FrameEncoderEventArgs(eType type)
        {
            _type = type;
        }
        public FrameEncoderEventArgs(eType type, object data)
        {
            _type = type;
            _data = data;
        }
        public object Data
        {
            get
            {
                return _data;
            }
        }
        public eType Type
        {
            get
            {
                return _type;
            }
        }
        public override string ToString()
        {
            return string.Format("{0}/{1}", _type, _data);
        }

        #region types of frames
        /// <summary>
        /// Tells listeners whether Data carries a frame or the stream has ended.
        /// </summary>
        public enum eType
        {
            frame,          // frame is available
            end_of_stream   // grabbing of the frames ended (device unavailable or file ended
        }
        #endregion types of frames
    }
}

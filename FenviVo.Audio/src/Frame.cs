/*
 * Describes one audio frame: its start time, byte length, peak level and activity state.
 */
using System;

namespace FenviVo.Audio
{
    public struct Frame
    {
        public TimeSpan frameStartTime;
        public int lengthBytes;
        public Int16 maxLevel;
        public eAudioActivity activity;
    };
}

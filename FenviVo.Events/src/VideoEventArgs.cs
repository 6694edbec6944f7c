/*
 * Event arguments with no data, so only the event's occurrence is signalled.
 */
namespace FenviVo.Events
{
    using System;

    public class VideoEventArgs : EventArgs
    {
        public VideoEventArgs()
        {
        }
    }
}

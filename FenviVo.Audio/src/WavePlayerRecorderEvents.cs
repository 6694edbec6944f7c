/*
 * Declares the handler signature for play-frame-finished events carrying WaveOutDeviceEventArgs.
 */
using FenviVo.Events;

namespace FenviVo.Audio
{
    public delegate void WaveOutDeviceEventHandler(object sender, WaveOutDeviceEventArgs e);
}

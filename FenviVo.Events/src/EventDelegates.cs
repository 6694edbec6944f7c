/*
 * Declares handler signatures for the event argument types in this namespace, each taking the
 * sending object plus one argument object.
 */
namespace FenviVo.Events
{
    /// <summary>
    /// Each handler pairs a sender with its event's argument type.
    /// </summary>
    public delegate void ErrorEventHandler(object sender, ErrorEventArgs e);

    public delegate void InternalEventHandler(object sender, InternalEventArgs e);

    public delegate void NetEventHandler(object sender, NetEventArgs e);

    public delegate void UICallbackEventHandler(object sender, UICallbackEventArgs e);

    public delegate void UIEventHandler(object sender, UIEventArgs e);

    /// <summary>
    /// Its argument is UIEventArgs, so any UIEventHandler method also fits this signature.
    /// </summary>
    public delegate void VideoEventHandler(object sender, UIEventArgs e);

    public delegate void WaveInDeviceEventHandler(object sender, WaveInDeviceEventArgs e);
}

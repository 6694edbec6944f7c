/*
 * Delegate types for encoder, profile and state events; each receives the sender and its own
 * event-args type.
 */
namespace FenviVo.Grabber
{
	public delegate void FrameEncoderEventHandler( object sender, FrameEncoderEventArgs e );
	public delegate void GrabberProfileEventHandler( object sender, GrabberProfileEventArgs e );
	public delegate void GrabberStateEventHandler( object sender, GrabberStateEventArgs e );
}

// STAND-IN: the camera. FenviVo takes its frames from a capture device that is not on these
// machines; this stand-in, built into the grabber (FenviVoGrabber.csproj), is every device that is
// not a capture file. Each call gives a new bitmap of a plain generated scene: a bar that moves
// across (a step each 20 ms), the device name and the time, so that a viewer sees it live and the
// motion detector sees it move.
using System;
using System.Drawing;

namespace FenviVo.Stubs
{
    public class CameraStandIn
    {
        public static Bitmap Capture(string device, Size size)
        {
            Bitmap frame = new Bitmap(size.Width, size.Height);
            int bar = Math.Max(1, size.Width / 8);
            int x = (int)(DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond / 20 % (size.Width + bar)) - bar;
            using (Graphics g = Graphics.FromImage(frame))
            using (Font font = new Font(FontFamily.GenericSansSerif, 10))
            {
                g.Clear(Color.DarkSlateGray);
                g.FillRectangle(Brushes.White, x, 0, bar, size.Height);
                g.DrawString(device + " " + DateTime.Now.ToString("HH:mm:ss"), font, Brushes.Yellow, 4, 4);
            }
            return frame;
        }
    }
}

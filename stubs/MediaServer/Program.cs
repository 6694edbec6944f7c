// Media-server stand-in (see MediaServerStandIn.cs): the console program.
//   mono bin/MediaServer.exe <ip document (file or URL) | port> [output folder] [packet length]
// The port is the media server's in the ip document (server/media/ip/port). Commands typed at the
// console go to every camera, as a viewer's requests: pause, resume, quality <rate> <percent>,
// end, status, quit. Without a console it runs until it is stopped.
using System;
using System.Net;
using System.Threading;

using FenviVo.Common;
using FenviVo.Net;

namespace FenviVo.Stubs
{
    public class MediaServerProgram
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: MediaServer.exe <ip document | port> [output folder] [packet length]");
                return 2;
            }
            int port;
            if (!int.TryParse(args[0], out port))
            {
                port = new FenviVo.Common.MediaServer(args[0], "").IP[0].Port;
            }
            MediaServerStandIn server = new MediaServerStandIn(port, args.Length > 1 ? args[1] : "media_out", args.Length > 2 ? int.Parse(args[2]) : 256);
            server.Start();
            IPEndPoint self = new IPEndPoint(IPAddress.Loopback, port);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] w = line.Trim().Split(' ');
                switch (w[0])
                {
                    case "pause":
                        server.SendToCameras(new PauseBroadcast(eOriginatorType.media_server));
                        break;
                    case "resume":
                        server.SendToCameras(new ResumeBroadcast(eOriginatorType.media_server));
                        break;
                    case "quality":
                        if (w.Length == 3)
                        {
                            server.SendToCameras(new MobileSetMediaStreamQualityReq(eOriginatorType.media_server, new FrameStreamQuality(byte.Parse(w[1]), byte.Parse(w[2]), Guid.Empty), self));
                        }
                        break;
                    case "end":
                        server.SendToCameras(new MobileEndOfVideoSession(eOriginatorType.media_server));
                        break;
                    case "status":
                        foreach (MediaServerStandIn.Camera c in server.Cameras)
                        {
                            MediaServerStandIn.Log("camera {0}: {1} images, {2} audio bytes", c.Alias, c.Images, c.AudioBytes);
                        }
                        break;
                    case "quit":
                        server.Stop();
                        return 0;
                }
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}

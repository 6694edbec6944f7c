// STAND-IN: starts the presence-server stand-in (PresenceStandIn.cs) in the current directory,
// which holds its users.xml and latest/ folder. Arguments: [http port] [signaling port]
// [udp|tcp] [ping period ms] [server absence timeout ms]; it runs until it is killed. With -console
// (anywhere), lines typed at its console go to the grabber as a viewer's archive requests.
using System;
using System.Threading;
using FenviVo.Common;

namespace FenviVo.Stubs
{
    public class Program
    {
        public static void Main(string[] args)
        {
            bool console = Array.IndexOf(args, "-console") >= 0;
            args = Array.FindAll(args, a => a != "-console");
            int httpPort = args.Length > 0 ? int.Parse(args[0]) : 18080;
            int signalingPort = args.Length > 1 ? int.Parse(args[1]) : 15001;
            eTransport transport = args.Length > 2 ? (eTransport)Enum.Parse(typeof(eTransport), args[2], true) : eTransport.udp;
            int pingFreq = args.Length > 3 ? int.Parse(args[3]) : 2000;
            int absence = args.Length > 4 ? int.Parse(args[4]) : 6000;

            PresenceStandIn server = new PresenceStandIn(".", httpPort, signalingPort, transport, pingFreq, absence);
            server.Output = Console.Out;
            server.Start();

            string line;
            while (console && (line = Console.ReadLine()) != null)
            {
                server.SendArchiveRequest(line);
            }

            Thread.Sleep(Timeout.Infinite);
        }
    }
}

// Media-server stand-in: a small stand-in for FenviVo's media server, written from the grabber's
// side of the protocol (NetMessage.cs, FrameEncoder, FrameEncoderClient). It is not that server.
// It listens on 127.0.0.1 only, over UDP and TCP (4-byte length prefix, as TcpCommHandler) on one
// port, and:
// - answers MediaServerPing with its own, carrying the number of cameras it knows;
// - on a CamIDReport (a grabber announcing itself) records the camera and connects to it: a
//   CamConnReq with its packet length; the camera's CamConnResp is logged, and passed on to whoever
//   asked for the connection with a CamConnReq of their own (unknown camera: a failed CamConnResp);
// - passes PauseBroadcast and ResumeBroadcast from other peers on to the cameras;
// - puts each MobileMediaFrame back together from its packets (timestamp - (serial - 1) is the
//   frame's timestamp, serial/total its place) and writes the frames out in the order they
//   complete: images as <out>/<camera>/<n>_<timestamp>.<ext>, audio appended to
//   <out>/<camera>/audio.pcm with a running count of its bytes; each whole frame is acknowledged
//   with a MobileMediaFrameAck, the camera's sign of life;
// - logs a camera's MobileEndOfVideoSession with its counts.
// The console commands of Program.cs send the viewer's requests to every camera.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using FenviVo.Common;
using FenviVo.Net;

namespace FenviVo.Stubs
{
    public class MediaServerStandIn
    {
        public delegate void Reply(byte[] msg);

        /// <summary>
        /// A grabber that announced itself, with the frames it sent.
        /// </summary>
        public class Camera
        {
            public Guid Guid;
            public string Owner;
            public string Alias;
            public IPEndPoint Endpoint;
            public Reply Send;
            public string Folder;
            public int Images;
            public long AudioBytes;
            public Hashtable Partial = new Hashtable();
            public Reply Requester;
        }

        private int _port;
        private string _folder;
        private int _packetLength;
        private UdpClient _udp;
        private TcpListener _tcp;
        private ArrayList _connections = new ArrayList();
        private Hashtable _cameras = new Hashtable();
        private bool _running;

        public MediaServerStandIn(int port, string folder, int packetLength)
        {
            _port = port;
            _folder = folder;
            _packetLength = packetLength;
        }

        public void Start()
        {
            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, _port));
            _tcp = new TcpListener(IPAddress.Loopback, _port);
            _tcp.Start();
            _running = true;
            new Thread(UdpReceiver) { IsBackground = true }.Start();
            new Thread(TcpAcceptor) { IsBackground = true }.Start();
            Log("listening on 127.0.0.1:{0} (UDP and TCP), frames to {1}", _port, Path.GetFullPath(_folder));
        }

        public void Stop()
        {
            _running = false;
            _udp.Close();
            _tcp.Stop();
            lock (_connections)
            {
                foreach (TcpClient c in _connections)
                {
                    c.Close();
                }
            }
        }

        private void UdpReceiver()
        {
            while (_running)
            {
                try
                {
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data = _udp.Receive(ref from);
                    IPEndPoint to = from;
                    Handle(data, from, delegate(byte[] msg) { _udp.Send(msg, msg.Length, to); });
                }
                catch (Exception e)
                {
                    if (_running && !(e is SocketException))
                    {
                        Log("UDP: {0}", e.Message);
                    }
                }
            }
        }

        private void TcpAcceptor()
        {
            while (_running)
            {
                try
                {
                    TcpClient client = _tcp.AcceptTcpClient();
                    lock (_connections)
                    {
                        _connections.Add(client);
                    }
                    new Thread(delegate() { TcpReceiver(client); }) { IsBackground = true }.Start();
                }
                catch (Exception)
                {
                }
            }
        }

        private void TcpReceiver(TcpClient client)
        {
            IPEndPoint from = (IPEndPoint)client.Client.RemoteEndPoint;
            NetworkStream stream = client.GetStream();
            BinaryReader reader = new BinaryReader(stream);
            Reply reply = delegate(byte[] msg)
            {
                lock (client)
                {
                    stream.Write(BitConverter.GetBytes(msg.Length), 0, 4);
                    stream.Write(msg, 0, msg.Length);
                }
            };
            try
            {
                while (_running)
                {
                    int length = reader.ReadInt32();
                    Handle(reader.ReadBytes(length), from, reply);
                }
            }
            catch (Exception)
            {
                Log("TCP {0} closed", from);
            }
            lock (_connections)
            {
                _connections.Remove(client);
            }
            client.Close();
        }

        /// <summary>
        /// Handles one message from a peer; replies go back the way it came.
        /// </summary>
        public void Handle(byte[] data, IPEndPoint from, Reply reply)
        {
            lock (this)
            {
                Camera cam = FindCamera(from);
                switch (NetMessage.ExtractID(data))
                {
                    case NetMessage.ID_MEDIA_SERVER_PING:
                        reply(new MediaServerPing(eOriginatorType.media_server, _cameras.Count, 0, 0, 0).Serialize(eSerializationVersion.v1));
                        break;
                    case NetMessage.ID_CAM_ID_REPORT:
                        {
                            CamIDReport report = new CamIDReport(data);
                            if (!report.IsValid)
                            {
                                break;
                            }
                            cam = (Camera)_cameras[report.Guid] ?? new Camera();
                            cam.Guid = report.Guid;
                            cam.Owner = report.Owner;
                            cam.Alias = report.Alias;
                            cam.Endpoint = from;
                            cam.Send = reply;
                            cam.Folder = Path.Combine(_folder, report.Alias != "" ? report.Alias : report.Guid.ToString());
                            Directory.CreateDirectory(cam.Folder);
                            _cameras[report.Guid] = cam;
                            Log("camera {0} ({1}, {2}) at {3}; connecting", cam.Alias, cam.Owner, cam.Guid, from);
                            reply(new CamConnReq(eOriginatorType.media_server, _packetLength, cam.Guid, cam.Owner).Serialize(eSerializationVersion.v1));
                            break;
                        }
                    case NetMessage.ID_CAM_CONNECTION_RESPONSE:
                        {
                            CamConnResp resp = new CamConnResp(data);
                            Log("camera {0}: connection {1} {2}", cam != null ? cam.Alias : from.ToString(), resp.Success ? "accepted" : "refused", resp.Description);
                            if (cam != null && cam.Requester != null)
                            {
                                cam.Requester(data);
                                cam.Requester = null;
                            }
                            break;
                        }
                    case NetMessage.ID_CAM_CONNECTION_REQUEST:
                        {
                            CamConnReq req = new CamConnReq(data);
                            Camera target = (Camera)_cameras[req.Guid];
                            if (target == null)
                            {
                                reply(new CamConnResp(eOriginatorType.media_server, "Unknown camera " + req.Guid.ToString().ToUpper()).Serialize(eSerializationVersion.v1));
                                break;
                            }
                            target.Requester = reply;
                            target.Send(new CamConnReq(eOriginatorType.media_server, req.PacketLength > 0 ? req.PacketLength : _packetLength, target.Guid, target.Owner).Serialize(eSerializationVersion.v1));
                            break;
                        }
                    case NetMessage.ID_PAUSE_BROADCAST:
                    case NetMessage.ID_RESUME_BROADCAST:
                        foreach (Camera c in _cameras.Values)
                        {
                            c.Send(data);
                        }
                        break;
                    case NetMessage.ID_MOBILE_MEDIA_FRAME:
                        if (cam != null)
                        {
                            AddPacket(cam, new MobileMediaFrame(data));
                        }
                        break;
                    case NetMessage.ID_MOBILE_END_OF_VIDEO_SESSION:
                        if (cam != null)
                        {
                            Log("camera {0}: end of session, {1} images, {2} audio bytes", cam.Alias, cam.Images, cam.AudioBytes);
                        }
                        break;
                    case NetMessage.ID_MOBILE_SET_MEDIA_STREAM_QUALITY_RESP:
                        {
                            MobileSetMediaStreamQualityResp resp = new MobileSetMediaStreamQualityResp(data);
                            Log("camera {0}: quality {1} {2} {3}", cam != null ? cam.Alias : from.ToString(), resp.Successful ? "set to" : "refused,", resp.Quality, resp.ErrorDescription);
                            break;
                        }
                    default:
                        Log("{0}: message {1} ignored", from, NetMessage.ExtractID(data));
                        break;
                }
            }
        }

        /// <summary>
        /// Keeps the packets of a frame until all of them came, then writes the frame out.
        /// </summary>
        private void AddPacket(Camera cam, MobileMediaFrame packet)
        {
            if (!packet.IsValid || packet.Serial < 1 || packet.Serial > packet.Total)
            {
                return;
            }
            long timestamp = packet.Timestamp - (packet.Serial - 1);
            string key = timestamp + "/" + packet.Format;
            byte[][] parts = (byte[][])cam.Partial[key];
            if (parts == null)
            {
                if (cam.Partial.Count > 64)
                {
                    // frames that lost a packet are dropped
                    cam.Partial.Clear();
                }
                parts = new byte[packet.Total][];
                cam.Partial[key] = parts;
            }
            parts[packet.Serial - 1] = packet.Data;
            MemoryStream frame = new MemoryStream();
            foreach (byte[] part in parts)
            {
                if (part == null)
                {
                    return;
                }
                frame.Write(part, 0, part.Length);
            }
            cam.Partial.Remove(key);
            byte[] bytes = frame.ToArray();
            switch (packet.Format)
            {
                case eFrameFormat.jpeg:
                case eFrameFormat.png:
                case eFrameFormat.bmp:
                    cam.Images++;
                    File.WriteAllBytes(Path.Combine(cam.Folder, String.Format("{0:D5}_{1}.{2}", cam.Images, timestamp, packet.Format == eFrameFormat.jpeg ? "jpg" : packet.Format.ToString())), bytes);
                    Log("camera {0}: image {1}, timestamp {2}, {3} B in {4} packets", cam.Alias, cam.Images, timestamp, bytes.Length, packet.Total);
                    break;
                default:
                    cam.AudioBytes += bytes.Length;
                    using (FileStream audio = new FileStream(Path.Combine(cam.Folder, "audio.pcm"), FileMode.Append))
                    {
                        audio.Write(bytes, 0, bytes.Length);
                    }
                    break;
            }
            cam.Send(new MobileMediaFrameAck(eOriginatorType.media_server).Serialize(eSerializationVersion.v1));
        }

        /// <summary>
        /// Sends a message to every camera (the console's viewer requests).
        /// </summary>
        public void SendToCameras(NetMessage msg)
        {
            lock (this)
            {
                foreach (Camera c in _cameras.Values)
                {
                    c.Send(msg.Serialize(eSerializationVersion.v1));
                }
            }
        }

        public ICollection Cameras
        {
            get { return _cameras.Values; }
        }

        private Camera FindCamera(IPEndPoint ep)
        {
            foreach (Camera c in _cameras.Values)
            {
                if (c.Endpoint.Equals(ep))
                {
                    return c;
                }
            }
            return null;
        }

        public static void Log(string format, params object[] args)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + String.Format(format, args));
        }
    }
}

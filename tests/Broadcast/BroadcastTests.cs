/*
 * Runs the broadcast path end to end over loopback sockets. Grabbers read capture files or a
 * camera and send JPEG and PCM frames to a peer acting as media server or viewer.
 * FrameEncoderClient splits and throttles frames, CaptureFileReader parses capture files, and the
 * scheduler starts and stops grabbers by their profile times. Media writes capture files and
 * images and polls conditions, and MediaPeer's receive thread answers pings, connects on camera
 * reports and reassembles frames. GrabberHost and SignedInHost write settings files into a
 * temporary folder and make it the current directory before creating the GrabControl singleton. On
 * dispose they destroy the singleton and restore the directory.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FenviVo.Common;
using FenviVo.Generic;
using FenviVo.Grabber;
using FenviVo.Net;
using Xunit;

namespace FenviVo.Tests.Broadcast
{
	using Grabber = FenviVo.Grabber.Grabber;

	/// <summary>
	/// Test helpers: capture files in the format of CaptureFileReader.cs, images, free ports, waits.
	/// </summary>
	internal static class Media
	{
		/// <summary>
		/// Layout written: the int frame rate, the int frame count, then for each frame a format
		/// byte, an int length and the data. The frames array alternates format and bytes, so half
		/// its length is the frame count.
		/// </summary>
		public static void WriteCapture(string file, int fps, params object[] frames)
		{
			using (BinaryWriter w = new BinaryWriter(File.Create(file)))
			{
				w.Write(fps);
				w.Write(frames.Length / 2);
				for (int i = 0; i < frames.Length; i += 2)
				{
					byte[] data = (byte[])frames[i + 1];
					// The boxed format is unboxed to eFrameFormat first and then narrowed to its
					// one byte.
					w.Write((byte)(eFrameFormat)frames[i]);
					w.Write(data.Length);
					w.Write(data);
				}
			}
		}

		/// <summary>
		/// A solid 32x24 image, so its center pixel shows the color even after lossy JPEG
		/// compression.
		/// </summary>
		public static byte[] Jpeg(Color color)
		{
			using (Bitmap b = new Bitmap(32, 24))
			using (Graphics g = Graphics.FromImage(b))
			using (MemoryStream ms = new MemoryStream())
			{
				g.Clear(color);
				b.Save(ms, ImageFormat.Jpeg);
				return ms.ToArray();
			}
		}

		public static byte[] Pcm(int length, byte value)
		{
			return Enumerable.Repeat(value, length).ToArray();
		}

		/// <summary>
		/// Binding port 0 lets the system pick a free port, which is read and then released for the
		/// caller to use.
		/// </summary>
		public static int FreePort()
		{
			using (UdpClient u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
			{
				return ((IPEndPoint)u.Client.LocalEndPoint).Port;
			}
		}

		/// <summary>
		/// Polls every 20 ms until the condition holds or ms have passed. The condition is checked
		/// before the deadline, so one that already holds returns true at once.
		/// </summary>
		public static bool Wait(Func<bool> condition, int ms)
		{
			DateTime end = DateTime.Now.AddMilliseconds(ms);
			while (!condition())
			{
				if (DateTime.Now > end)
					return false;
				Thread.Sleep(20);
			}
			return true;
		}
	}

	/// <summary>
	/// A loopback media peer on 127.0.0.1: connects to a camera that reports itself (as the media
	/// server does) or asks a direct camera for its stream (as a viewer), answers pings while
	/// AnswerPings, and puts the frames back together from their packets.
	/// </summary>
	internal sealed class MediaPeer : IDisposable
	{
		/// <summary>
		/// Bound to an ephemeral loopback port; Port reports it to the hosts that point their
		/// settings here.
		/// </summary>
		public readonly UdpClient Udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
		public readonly List<KeyValuePair<eFrameFormat, byte[]>> Frames = new List<KeyValuePair<eFrameFormat, byte[]>>();
		public readonly List<long> Timestamps = new List<long>();
		public readonly List<NetMessage> Replies = new List<NetMessage>();
		/// <summary>
		/// Volatile because the test thread switches it while the receive thread reads it.
		/// </summary>
		public volatile bool AnswerPings = true;
		/// <summary>
		/// Counters of camera reports and end-of-session messages, updated under lock(this) on the
		/// receive thread.
		/// </summary>
		public int Reports, Ended;
		public IPEndPoint Camera;
		/// <summary>
		/// Frames still missing packets, keyed by the frame's first timestamp, one slot per packet
		/// serial.
		/// </summary>
		private readonly Dictionary<long, byte[][]> _partial = new Dictionary<long, byte[][]>();
		private readonly Thread _thread;
		private volatile bool _running = true;

		public MediaPeer()
		{
			// The 100 ms timeout wakes Receive regularly to check _running; the timeout surfaces
			// as a SocketException that the loop skips.
			Udp.Client.ReceiveTimeout = 100;
			_thread = new Thread(Receive);
			_thread.Start();
		}

		public int Port { get { return ((IPEndPoint)Udp.Client.LocalEndPoint).Port; } }

		/// <summary>
		/// Counts every non-PCM frame under the same lock the receive thread takes.
		/// </summary>
		public int Images { get { lock (this) return Frames.Count(f => f.Key != eFrameFormat.pcm); } }

		/// <summary>
		/// Camera must already be set, either by a camera report or by the test itself.
		/// </summary>
		public void Send(NetMessage msg)
		{
			byte[] data = msg.Serialize(eSerializationVersion.v1);
			Udp.Send(data, data.Length, Camera);
		}

		private void Receive()
		{
			while (_running)
			{
				IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
				byte[] data;
				try { data = Udp.Receive(ref from); }
				catch (SocketException) { continue; }
				catch (ObjectDisposedException) { return; }
				// Tests also lock the peer, so they read the lists and counters between whole
				// messages, never in the middle of one.
				lock (this)
				{
					switch (NetMessage.ExtractID(data))
					{
						case NetMessage.ID_MEDIA_SERVER_PING:
							byte[] ping = new MediaServerPing(eOriginatorType.media_server, 1, 0, 0, 0).Serialize(eSerializationVersion.v1);
							if (AnswerPings)
								Udp.Send(ping, ping.Length, from);
							break;
						// The reporting camera's address becomes Camera, and a connection request
						// carrying the report's guid and owner is sent back, as the media server
						// would.
						case NetMessage.ID_CAM_ID_REPORT:
							CamIDReport report = new CamIDReport(data);
							Reports++;
							Camera = from;
							Send(new CamConnReq(eOriginatorType.media_server, 256, report.Guid, report.Owner));
							break;
						case NetMessage.ID_MOBILE_MEDIA_FRAME:
							MobileMediaFrame p = new MobileMediaFrame(data);
							// A frame's packets carry consecutive timestamps starting at the
							// frame's own, so timestamp minus (serial - 1) is the frame key:
							// serial 3 stamped 42 maps to 40.
							long ts = p.Timestamp - (p.Serial - 1);
							if (!_partial.ContainsKey(ts))
								_partial[ts] = new byte[p.Total][];
							_partial[ts][p.Serial - 1] = p.Data;
							// Once every slot is filled the packets are joined in serial order and
							// the frame is stored under its key timestamp.
							if (_partial[ts].All(b => b != null))
							{
								Frames.Add(new KeyValuePair<eFrameFormat, byte[]>(p.Format, _partial[ts].SelectMany(b => b).ToArray()));
								Timestamps.Add(ts);
								_partial.Remove(ts);
							}
							break;
						case NetMessage.ID_MOBILE_END_OF_VIDEO_SESSION:
							Ended++;
							break;
						case NetMessage.ID_CAM_CONNECTION_RESPONSE:
							Replies.Add(new CamConnResp(data));
							break;
						case NetMessage.ID_MOBILE_SET_MEDIA_STREAM_QUALITY_RESP:
							Replies.Add(new MobileSetMediaStreamQualityResp(data));
							break;
					}
				}
			}
		}

		/// <summary>
		/// The loop sees _running within a receive timeout, so the join normally ends quickly; if
		/// the socket is closed first, ObjectDisposedException ends the loop.
		/// </summary>
		public void Dispose()
		{
			_running = false;
			_thread.Join(2000);
			Udp.Close();
		}
	}

	/// <summary>
	/// GrabControl in a temporary working directory, its grabber.xml pointing the ip document (the
	/// media server at a loopback port) and the client settings (media base port) at files.
	/// </summary>
	internal sealed class GrabberHost : IDisposable
	{
		/// <summary>
		/// A unique folder per host, so parallel or leftover runs do not share settings.
		/// </summary>
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "fenvivo-broadcast-" + Guid.NewGuid().ToString("N"));
		public readonly GrabControl App;
		public readonly int MediaBasePort = Media.FreePort();
		private readonly string _cwd = Environment.CurrentDirectory;

		/// <summary>
		/// mediaServerPort is written into the ip document as the media server's address, which
		/// points grabbers at a MediaPeer or at an unused port.
		/// </summary>
		public GrabberHost(int mediaServerPort)
		{
			Directory.CreateDirectory(Dir);
			string ip = Path.Combine(Dir, "ip.xml"), cs = Path.Combine(Dir, "cs.xml");
			File.WriteAllText(ip, "<server><media><ip><address>127.0.0.1</address><port>" + mediaServerPort + "</port></ip></media></server>");
			File.WriteAllText(cs, "<settings><media_base_port>" + MediaBasePort + "</media_base_port></settings>");
			// Empty login and password; the settings urls are plain file paths.
			File.WriteAllText(Path.Combine(Dir, "grabber.xml"), "<grab><version>2</version><user_inf><login></login><psw></psw></user_inf>" +
				"<check_for_update>False</check_for_update><client_settings_url>" + cs + "</client_settings_url><ip_settings_url>" + ip + "</ip_settings_url></grab>");
			// GetInstance runs after this switch, so the instance is created with Dir as its
			// current directory, where grabber.xml sits.
			Environment.CurrentDirectory = Dir;
			App = GrabControl.GetInstance();
		}

		public Grabber NewGrabber(string device, List<eGrabberState> states)
		{
			// The device, a capture file or a camera name, is the only argument that varies; its
			// state changes are recorded under a lock on the given list.
			Grabber g = new Grabber(0, new GrabberProfile("", "cam", 100, false, "", 0, device, eGrabberMode.web, false, false, "Default", new MotionSettings()), App);
			g.StateEventHandler += (s, e) => { lock (states) states.Add(e.State); };
			return g;
		}

		/// <summary>
		/// The singleton is destroyed before the directory is restored; a failed delete of the
		/// folder is ignored, so disposal never throws.
		/// </summary>
		public void Dispose()
		{
			GrabControl.DestroyInstance();
			Environment.CurrentDirectory = _cwd;
			try { Directory.Delete(Dir, true); } catch (Exception) { }
		}
	}

	public class BroadcastTests
	{
		/// <summary>
		/// Four clearly different colors, so the center pixel tells each image apart.
		/// </summary>
		private static readonly Color[] COLORS = { Color.Red, Color.Lime, Color.Blue, Color.Yellow };

		private static Color Center(byte[] jpeg)
		{
			using (Bitmap b = (Bitmap)Util.ByteArray2Image(jpeg))
				return b.GetPixel(b.Width / 2, b.Height / 2);
		}

		[Fact]
		public void CaptureFilePlaysToTheMediaServerFrameForFrameWithItsAudio()
		{
			using (MediaPeer peer = new MediaPeer())
			using (GrabberHost host = new GrabberHost(peer.Port))
			{
				string file = Path.Combine(host.Dir, "cam.lsm");
				List<object> frames = new List<object>();
				for (int i = 0; i < COLORS.Length; i++)
					frames.AddRange(new object[] { eFrameFormat.jpeg, Media.Jpeg(COLORS[i]), eFrameFormat.pcm, Media.Pcm(320, (byte)i) });
				Media.WriteCapture(file, 8, frames.ToArray());
				List<eGrabberState> states = new List<eGrabberState>();
				Grabber g = host.NewGrabber(file, states);
				try
				{
					Assert.True(g.Start(false, eTransport.udp, false));
					// The peer counts the end-of-session message, which arrives once the file has
					// been played through.
					Assert.True(Media.Wait(() => peer.Ended > 0, 10000));
				}
				finally { g.Stop(); }

				// Exactly these three states: the end of the file returns the grabber to idle
				// without passing through error.
				Assert.Equal(new[] { eGrabberState.starting, eGrabberState.running, eGrabberState.idle }, states.ToArray());
				Assert.Equal(1, peer.Reports);
				List<byte[]> images = peer.Frames.Where(f => f.Key == eFrameFormat.jpeg).Select(f => f.Value).ToList();
				Assert.Equal(COLORS.Length, images.Count);
				for (int i = 0; i < COLORS.Length; i++)
				{
					Color c = Center(images[i]);
					// Each channel may be up to 40 off, allowing for JPEG loss.
					Assert.True(Math.Abs(c.R - COLORS[i].R) < 40 && Math.Abs(c.G - COLORS[i].G) < 40 && Math.Abs(c.B - COLORS[i].B) < 40, i + ": " + c);
				}
				// The audio bytes arrive whole and in file order: 320 zeros, then 320 ones, and so
				// on.
				Assert.Equal(Enumerable.Range(0, COLORS.Length).SelectMany(i => Media.Pcm(320, (byte)i)), peer.Frames.Where(f => f.Key == eFrameFormat.pcm).SelectMany(f => f.Value));
				// The image timestamps are already in ascending order.
				Assert.Equal(peer.Timestamps.Where((t, i) => peer.Frames[i].Key == eFrameFormat.jpeg).OrderBy(t => t), peer.Timestamps.Where((t, i) => peer.Frames[i].Key == eFrameFormat.jpeg));
			}
		}

		[Fact]
		public void ACameraSendsItsMovingSceneAndItsSoundDeviceToTheMediaServerUntilStop()
		{
			using (MediaPeer peer = new MediaPeer())
			using (GrabberHost host = new GrabberHost(peer.Port))
			{
				// A live device name instead of a file; the test expects both images and sound
				// frames from it.
				Grabber g = new Grabber(0, new GrabberProfile("", "cam", 100, false, "", 0, "Camera 1", eGrabberMode.web, false, true, "Default", new MotionSettings()), host.App);
				try
				{
					Assert.True(g.Start(false, eTransport.udp, false));
					Assert.True(Media.Wait(() => { lock (peer) return peer.Images >= 3 && peer.Frames.Count(f => f.Key == eFrameFormat.pcm) >= 5; }, 5000));
				}
				finally { g.Stop(); }
				int frames;
				lock (peer)
				{
					List<byte[]> images = peer.Frames.Where(f => f.Key == eFrameFormat.jpeg).Select(f => f.Value).ToList();
					// The first and third images differ, so the scene changes over time.
					Assert.NotEqual(images[0], images[2]);
					Assert.All(images, i => Assert.NotNull(Util.ByteArray2Image(i)));
					Assert.All(peer.Frames.Where(f => f.Key == eFrameFormat.pcm), f => Assert.Equal(FrameEncoder.AUDIO_FRAME_LENGTH, f.Value.Length));
					Assert.Contains(peer.Frames, f => f.Key == eFrameFormat.pcm && f.Value.Any(b => b != 0));
					frames = peer.Frames.Count;
				}
				// Stop sends one end-of-session message.
				Assert.True(Media.Wait(() => peer.Ended == 1, 2000));
				Thread.Sleep(200);
				// Waiting 200 ms after that, at most one more frame, already on its way, may
				// arrive.
				Assert.InRange(peer.Frames.Count, frames, frames + 1);
			}
		}

		[Fact]
		public void ViewerQualityPauseResumeAndEndOfSessionChangeWhatIsSent()
		{
			using (MediaPeer viewer = new MediaPeer())
			using (GrabberHost host = new GrabberHost(Media.FreePort()))
			{
				string file = Path.Combine(host.Dir, "cam.lsm");
				// Fifty images at 5 frames a second, enough to last the whole test.
				Media.WriteCapture(file, 5, Enumerable.Range(0, 50).SelectMany(i => new object[] { eFrameFormat.jpeg, Media.Jpeg(COLORS[i % 4]) }).ToArray());
				Grabber g = host.NewGrabber(file, new List<eGrabberState>());
				try
				{
					// Started with true first, the grabber takes viewers on its media base port,
					// where the viewer sends below.
					Assert.True(g.Start(true, eTransport.udp, false));
					viewer.Camera = new IPEndPoint(IPAddress.Loopback, host.MediaBasePort);
					// A request for an unknown guid gets a failed reply, and one for this
					// grabber's guid succeeds; the replies come in request order.
					viewer.Send(new CamConnReq(eOriginatorType.mobile, 256, Guid.NewGuid(), ""));
					viewer.Send(new CamConnReq(eOriginatorType.mobile, 256, g.Guid, ""));
					Assert.True(Media.Wait(() => viewer.Replies.Count == 2, 3000));
					Assert.False(((CamConnResp)viewer.Replies[0]).Success);
					Assert.True(((CamConnResp)viewer.Replies[1]).Success);

					// the default quality sends one image a second; the highest rate every tick
					Assert.True(Media.Wait(() => viewer.Images == 1, 3000));
					// At one image a second, 1.5 s more brings the count to 2 or 3, checked later.
					Thread.Sleep(1500);
					int slow = viewer.Images;
					// The response echoes the frame rate it applied.
					viewer.Send(new MobileSetMediaStreamQualityReq(eOriginatorType.mobile, new FrameStreamQuality(FrameStreamQuality.MAX_FRAME_RATE, 50, g.Guid), new IPEndPoint(IPAddress.Loopback, viewer.Port)));
					Assert.True(Media.Wait(() => viewer.Replies.Count == 3, 3000));
					Assert.Equal(FrameStreamQuality.MAX_FRAME_RATE, ((MobileSetMediaStreamQualityResp)viewer.Replies[2]).Quality.FrameRate);
					int before = viewer.Images;
					Thread.Sleep(1500);
					Assert.InRange(slow, 2, 3);
					// At the top rate the 5-frames-a-second file is the limit: about 7 images in
					// 1.5 s, checked as 5 to 9.
					Assert.InRange(viewer.Images - before, 5, 9);

					viewer.Send(new PauseBroadcast(eOriginatorType.mobile));
					// 300 ms lets frames already in flight arrive before the paused count is
					// taken.
					Thread.Sleep(300);
					int paused = viewer.Images;
					Thread.Sleep(800);
					Assert.Equal(paused, viewer.Images);
					viewer.Send(new ResumeBroadcast(eOriginatorType.mobile));
					Assert.True(Media.Wait(() => viewer.Images > paused, 2000));

					// End of session stops sending like a pause, but no resume follows.
					viewer.Send(new MobileEndOfVideoSession(eOriginatorType.mobile));
					Thread.Sleep(300);
					int ended = viewer.Images;
					Thread.Sleep(800);
					Assert.Equal(ended, viewer.Images);
				}
				finally { g.Stop(); }
			}
		}

		[Fact]
		public void ADirectViewerOverTcpGetsEachImageWholeInOneMessage()
		{
			using (GrabberHost host = new GrabberHost(Media.FreePort()))
			{
				string file = Path.Combine(host.Dir, "cam.lsm");
				Media.WriteCapture(file, 5, Enumerable.Range(0, 20).SelectMany(i => new object[] { eFrameFormat.jpeg, Media.Jpeg(COLORS[i % 4]) }).ToArray());
				Grabber g = host.NewGrabber(file, new List<eGrabberState>());
				try
				{
					// Started with the TCP transport, the grabber takes the viewer's connection on
					// its media base port.
					Assert.True(g.Start(true, eTransport.tcp, false));
					using (TcpClient viewer = new TcpClient())
					{
						viewer.Connect(IPAddress.Loopback, host.MediaBasePort);
						viewer.ReceiveTimeout = 3000;
						BinaryReader reader = new BinaryReader(viewer.GetStream());
						byte[] req = new CamConnReq(eOriginatorType.mobile, 256, g.Guid, "").Serialize(eSerializationVersion.v1);
						// Each TCP message is preceded by its length as a 4-byte int, which
						// BinaryReader.ReadInt32 reads back on the reply side.
						viewer.GetStream().Write(BitConverter.GetBytes(req.Length).Concat(req).ToArray(), 0, req.Length + 4);
						Assert.True(new CamConnResp(reader.ReadBytes(reader.ReadInt32())).Success);
						MobileMediaFrame frame = new MobileMediaFrame(reader.ReadBytes(reader.ReadInt32()));
						Assert.Equal(eFrameFormat.jpeg, frame.Format);
						// Over TCP a frame is one message: serial 1 of 1.
						Assert.Equal(1, frame.Serial);
						Assert.Equal(1, frame.Total);
						Assert.NotNull(Util.ByteArray2Image(frame.Data));
					}
				}
				finally { g.Stop(); }
			}
		}

		[Fact]
		public void MediaServerOutOfReachIsAnErrorAndTheGrabberStartsAgainWhenItAnswers()
		{
			using (MediaPeer peer = new MediaPeer())
			using (GrabberHost host = new GrabberHost(peer.Port))
			{
				string file = Path.Combine(host.Dir, "cam.lsm");
				Media.WriteCapture(file, 4, Enumerable.Range(0, 80).SelectMany(i => new object[] { eFrameFormat.jpeg, Media.Jpeg(COLORS[i % 4]) }).ToArray());
				List<eGrabberState> states = new List<eGrabberState>();
				Grabber g = host.NewGrabber(file, states);
				try
				{
					// Pings go unanswered from before the start, so the grabber finds the server
					// out of reach.
					peer.AnswerPings = false;
					Assert.True(g.Start(false, eTransport.udp, true));
					// The error comes within 9 s.
					Assert.True(Media.Wait(() => g.State == eGrabberState.error, 9000));
					Assert.Equal("Media server inaccessible.", g.LastErrorDescription);
					peer.AnswerPings = true;
					int images = peer.Images;
					// Once pings are answered again, a second camera report, the running state and
					// new images show that the grabber has started again on its own.
					Assert.True(Media.Wait(() => peer.Reports == 2 && g.State == eGrabberState.running && peer.Images > images, 6000));
				}
				finally { g.Stop(); }
			}
		}
	}

	public class FrameEncoderClientTests : IDisposable
	{
		/// <summary>
		/// Receives what the client sends.
		/// </summary>
		private readonly UdpClient _rx = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
		/// <summary>
		/// The sender socket passed to every SendFrame.
		/// </summary>
		private readonly UdpCommHandler _tx = new UdpCommHandler((ushort)Media.FreePort());

		public FrameEncoderClientTests()
		{
			// Received stops reading after 300 ms without a packet.
			_rx.Client.ReceiveTimeout = 300;
			Assert.True(_tx.Init());
		}

		public void Dispose()
		{
			_tx.UnInit();
			_rx.Close();
		}

		private FrameEncoderClient Client(byte frameRate)
		{
			// Frame rate as given, 30 for the other quality value and an empty guid.
			FrameEncoderClient client = new FrameEncoderClient((IPEndPoint)_rx.Client.LocalEndPoint, new FrameStreamQuality(frameRate, 30, Guid.Empty), null, null);
			// a new client's first image waits a frame period from its creation
			client.LastSent = DateTime.Now.AddSeconds(-1);
			return client;
		}

		private List<MobileMediaFrame> Received()
		{
			List<MobileMediaFrame> packets = new List<MobileMediaFrame>();
			IPEndPoint from = null;
			// The loop ends when the receive timeout throws SocketException.
			try { while (true) packets.Add(new MobileMediaFrame(_rx.Receive(ref from))); }
			catch (SocketException) { }
			return packets;
		}

		[Fact]
		public void AFrameGoesOutInPacketsWithCounterTotalAndOneTimestampEach()
		{
			FrameEncoderClient client = Client(50);
			client.PacketLength = 100;
			// The packets below are 100 bytes, so setting 1000 after 100 leaves the length at 100.
			client.PacketLength = 1000;
			byte[] frame = Enumerable.Range(0, 250).Select(i => (byte)i).ToArray();
			Assert.True(client.SendFrame(frame, 40, _tx, eFrameFormat.jpeg));
			List<MobileMediaFrame> packets = Received();
			Assert.Equal(new byte[] { 1, 2, 3 }, packets.Select(p => p.Serial));
			Assert.All(packets, p => Assert.Equal(3, p.Total));
			Assert.All(packets, p => Assert.Equal(eFrameFormat.jpeg, p.Format));
			// Packet n is stamped 40 + n - 1, the scheme MediaPeer undoes to find the frame.
			Assert.Equal(new long[] { 40, 41, 42 }, packets.Select(p => p.Timestamp));
			// 250 bytes in 100-byte packets: 100, 100 and a 50-byte rest.
			Assert.Equal(new[] { 100, 100, 50 }, packets.Select(p => p.Data.Length));
			Assert.Equal(frame, packets.SelectMany(p => p.Data));
		}

		[Fact]
		public void AFrameTooLargeFor255PacketsGoesOutIn255LongerOnes()
		{
			FrameEncoderClient client = Client(50);
			_rx.Client.ReceiveBufferSize = 1 << 20; // room for all the packets until Received reads them
			// At the default packet length 100000 bytes need more than 255 packets, and the serial
			// is one byte, so 255 longer packets of about 393 bytes carry it.
			byte[] frame = Enumerable.Range(0, 100000).Select(i => (byte)i).ToArray();
			Assert.True(client.SendFrame(frame, 0, _tx, eFrameFormat.jpeg));
			List<MobileMediaFrame> packets = Received();
			Assert.Equal(Enumerable.Range(1, 255).Select(i => (byte)i), packets.Select(p => p.Serial));
			Assert.All(packets, p => Assert.Equal(255, p.Total));
			Assert.Equal(frame, packets.SelectMany(p => p.Data));
		}

		[Fact]
		public void ImagesAreThrottledByTheFrameRateAudioIsNot()
		{
			// 10 frames a second gives a 100 ms gap between images.
			FrameEncoderClient client = Client(10);
			byte[] frame = new byte[10];
			Assert.True(client.SendFrame(frame, 1, _tx, eFrameFormat.jpeg));
			// Coming within the gap after the JPEG, the PNG is dropped, yet SendFrame still
			// returns true; PCM frames pass regardless.
			Assert.True(client.SendFrame(frame, 2, _tx, eFrameFormat.png));
			Assert.True(client.SendFrame(frame, 3, _tx, eFrameFormat.pcm));
			Assert.True(client.SendFrame(frame, 4, _tx, eFrameFormat.pcm));
			Assert.Equal(new long[] { 1, 3, 4 }, Received().Select(p => p.Timestamp));
			Thread.Sleep(250);
			// 250 ms later the gap has passed, so the next image goes out.
			Assert.True(client.SendFrame(frame, 5, _tx, eFrameFormat.jpeg));
			Assert.Equal(new long[] { 5 }, Received().Select(p => p.Timestamp));
		}

		[Fact]
		public void APausedClientGetsNothingAndFallsBackToTheDefaultPacketLength()
		{
			FrameEncoderClient client = Client(50);
			client.PacketLength = 100;
			client.Paused = true;
			// A paused client takes the frame and returns true, but sends nothing.
			Assert.True(client.SendFrame(new byte[10], 1, _tx, eFrameFormat.pcm));
			Assert.Empty(Received());
			client.Paused = false;
			// Unpausing resets the packet length to the default.
			Assert.Equal(FrameEncoderClient.DEFAULT_PACKET_LENGTH, client.PacketLength);
			Assert.True(client.SendFrame(new byte[10], 2, _tx, eFrameFormat.pcm));
			Assert.Single(Received());
		}

		[Fact]
		public void AUdpClientSilentForTenSecondsGetsNothing()
		{
			FrameEncoderClient client = Client(50);
			// Last seen 11 s ago, so SendFrame refuses and returns false.
			client.LastSeen = DateTime.Now.AddSeconds(-11);
			Assert.False(client.SendFrame(new byte[10], 1, _tx, eFrameFormat.jpeg));
			Assert.Empty(Received());
			client.LastSeen = DateTime.Now;
			Assert.True(client.SendFrame(new byte[10], 2, _tx, eFrameFormat.jpeg));
			Assert.Single(Received());
		}
	}

	public class CaptureFileReaderTests : IDisposable
	{
		private readonly string _file = Path.Combine(Path.GetTempPath(), "fenvivo-reader-" + Guid.NewGuid().ToString("N") + ".lsm");

		public void Dispose() { File.Delete(_file); }

		[Fact]
		public void ReadsFramesInOrderToTheEndCountingAudioAndSeeks()
		{
			// Three frames at 7 frames a second; the last has no data.
			Media.WriteCapture(_file, 7, eFrameFormat.jpeg, new byte[] { 1 }, eFrameFormat.pcm, new byte[] { 2, 2 }, eFrameFormat.png, new byte[0]);
			// An .avi name gets no reader.
			Assert.Null(CaptureFileReaderFactory.GetInstance(Path.ChangeExtension(_file, ".avi")));
			CaptureFileReader reader = CaptureFileReaderFactory.GetInstance(_file);
			Assert.True(reader.Start(_file));
			Assert.Equal(7, reader.FrameRate);
			Assert.Equal(3, reader.FramesCount);
			// Frames are counted from 1, so after three reads CurrentFrame is 4.
			Assert.Equal(1ul, reader.CurrentFrame);
			Frame[] frames = { reader.ReadNext(), reader.ReadNext(), reader.ReadNext() };
			Assert.Equal(new[] { eFrameFormat.jpeg, eFrameFormat.pcm, eFrameFormat.png }, frames.Select(f => f.Codec).ToArray());
			Assert.Equal(new byte[] { 2, 2 }, frames[1].Data);
			Assert.Equal(4ul, reader.CurrentFrame);
			// Only the one PCM frame read so far is counted as audio.
			Assert.Equal(1ul, reader.ReadAudioFrames);
			Assert.Null(reader.ReadNext());

			// Seeking to frame 3 leaves the audio count alone, and the next read is the PNG.
			reader.CurrentFrame = 3;
			Assert.Equal(1ul, reader.ReadAudioFrames);
			Assert.Equal(eFrameFormat.png, reader.ReadNext().Codec);
			reader.Stop();
			Assert.False(reader.IsActive);
			// A stopped reader returns null.
			Assert.Null(reader.ReadNext());
		}

		[Theory]
		[InlineData(-1, 0)]
		[InlineData(10, 9)]
		[InlineData(10, -3)]
		public void ACorruptFrameEndsTheReading(int length, int dataLength)
		{
			// One good frame, then a bad one appended after it.
			Media.WriteCapture(_file, 5, eFrameFormat.jpeg, new byte[] { 1 });
			using (FileStream f = new FileStream(_file, FileMode.Append))
			{
				// A format byte, the int length and max(0, dataLength) zero bytes. Cases: a
				// negative length; a length of 10 with only 9 bytes; and dataLength -3, which
				// writes 5 - 3 = 2 bytes of a cut-off header.
				byte[] bad = new byte[] { (byte)eFrameFormat.png }.Concat(BitConverter.GetBytes(length)).Concat(new byte[Math.Max(0, dataLength)]).ToArray();
				f.Write(bad, 0, dataLength < 0 ? 5 + dataLength : bad.Length);
			}
			CaptureFileReader reader = CaptureFileReaderFactory.GetInstance(_file);
			Assert.True(reader.Start(_file));
			Assert.NotNull(reader.ReadNext());
			// The good frame reads back; the corrupt one ends the reading with null.
			Assert.Null(reader.ReadNext());
			reader.Stop();
		}
	}
}

namespace FenviVo.Tests.Broadcast
{
	using Grabber = FenviVo.Grabber.Grabber;

	/// <summary>
	/// The grabber program signed in at the presence-server stand-in (alice, a basic account: one
	/// broadcast at a time), its media server a loopback peer, with two capture-file grabbers (the
	/// first on the schedule given, the second never scheduled); the settings documents are files
	/// named by the url + login rule.
	/// </summary>
	internal sealed class SignedInHost : IDisposable
	{
		/// <summary>
		/// A unique folder per host.
		/// </summary>
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "fenvivo-schedule-" + Guid.NewGuid().ToString("N"));
		public readonly FenviVo.Stubs.PresenceStandIn Presence;
		public readonly MediaPeer Media = new MediaPeer();
		public readonly GrabControl App;
		public readonly MainForm Window;
		private readonly string _cwd = Environment.CurrentDirectory;

		public SignedInHost(string schedule, bool window = false)
		{
			Directory.CreateDirectory(Dir);
			// One user with a valid account.
			File.WriteAllText(Path.Combine(Dir, "users.xml"), "<users><user><login>alice</login><psw>alice1</psw><account_status>sValid</account_status></user></users>");
			// Its last two arguments match the ping frequency and absence timeout written to
			// cs_alice below.
			Presence = new FenviVo.Stubs.PresenceStandIn(Dir, 0, 0, eTransport.udp, 200, 3000);
			Presence.Start();
			string server = "<ip><address>127.0.0.1</address><port>{0}</port></ip>";
			// Presence and dedicated servers both point at the signaling port, the media server at
			// the peer; the file name is the ip_ url prefix followed by the login.
			File.WriteAllText(Path.Combine(Dir, "ip_alice"), "<server><presence>" + string.Format(server, Presence.SignalingPort) + "</presence><dedicated>" +
				string.Format(server, Presence.SignalingPort) + "</dedicated><media>" + string.Format(server, Media.Port) + "</media></server>");
			File.WriteAllText(Path.Combine(Dir, "cs_alice"), "<settings><signaling_transport>udp</signaling_transport><signaling_port>" + Presence.SignalingPort +
				"</signaling_port><ping_freq>200</ping_freq><server_absence_timeout>3000</server_absence_timeout><media_base_port>" + FenviVo.Tests.Broadcast.Media.FreePort() + "</media_base_port></settings>");
			// The urls end in cs_ and ip_, so the login appended to them names cs_alice and
			// ip_alice.
			File.WriteAllText(Path.Combine(Dir, "grabber.xml"), "<grab><version>2</version><user_inf><login>alice</login><psw>YWxpY2Ux</psw></user_inf><check_for_update>False</check_for_update>" +
				"<client_settings_url>" + Path.Combine(Dir, "cs_") + "</client_settings_url><ip_settings_url>" + Path.Combine(Dir, "ip_") + "</ip_settings_url></grab>");
			// Both profiles use this one-image capture file.
			FenviVo.Tests.Broadcast.Media.WriteCapture(Path.Combine(Dir, "cam.lsm"), 5, eFrameFormat.jpeg, FenviVo.Tests.Broadcast.Media.Jpeg(Color.Red));
			string profile = "<grabber_profile><alias>{0}</alias><id>{1}</id><grabber>cam.lsm</grabber><audio_on>False</audio_on>{2}</grabber_profile>";
			// Profile 0 gets the given schedule; profile 1 is never switched on by schedule.
			File.WriteAllText(Path.Combine(Dir, "grabprofdb.xml"), "<fenvivo>" + string.Format(profile, "first", 0, schedule) + string.Format(profile, "second", 1, "<always_on>False</always_on>") + "</fenvivo>");
			Environment.CurrentDirectory = Dir;
			App = GrabControl.GetInstance();
			// The window's handler is attached before Init, so it sees the program's changes from
			// the start.
			if (window)
			{
				Window = new MainForm(App);
				App.UIReflectionRequired += Window.OnUIReflectionRequired;
				Window.Show();
			}
			App.Init();
			// sReady means sign-in and grabber setup have finished.
			Assert.True(FenviVo.Tests.GrabberPart.Session.Wait(() => App.State == GrabControl.eState.sReady, 10000));
		}

		/// <summary>
		/// Finds a grabber by its profile ID, not by its key in Grabbers.
		/// </summary>
		public Grabber this[int i] { get { return App.Grabbers.Values.Cast<Grabber>().First(g => g.Profile.ID == i); } }

		/// <summary>
		/// Counts the activation reports the presence server logged with the given mode text.
		/// </summary>
		public int Reports(string mode) { return Presence.Log.Count(l => l.Contains("GrabberActivationReport") && l.Contains(mode)); }

		public void Dispose()
		{
			// The window is detached and closed before the singleton it listens to is destroyed.
			if (Window != null)
			{
				App.UIReflectionRequired -= Window.OnUIReflectionRequired;
				Window.Close();
			}
			GrabControl.DestroyInstance();
			Environment.CurrentDirectory = _cwd;
			Presence.Dispose();
			Media.Dispose();
			try { Directory.Delete(Dir, true); } catch (Exception) { }
		}
	}

	public class ScheduleTests
	{
		[Fact]
		public void TheSchedulerStartsAGrabberAtItsOnTimeAndStopsItAtItsOffTime()
		{
			// On in 4 s, off 3 s after that.
			DateTime on = DateTime.Now.AddSeconds(4), off = on.AddSeconds(3);
			using (SignedInHost host = new SignedInHost("<always_on>False</always_on><on>" + on.ToString("HH:mm:ss") + "</on><off>" + off.ToString("HH:mm:ss") + "</off>"))
			{
				Grabber first = host[0];
				Assert.Equal(on.ToString("HH:mm:ss"), first.Profile.On.ToString("HH:mm:ss"));
				Assert.False(first.Profile.AlwaysOn);
				// Up to one second before the on time, the grabber is still idle.
				Assert.True(Media.Wait(() => DateTime.Now >= on.AddSeconds(-1), 10000));
				Assert.Equal(eGrabberState.idle, first.State);
				Assert.True(Media.Wait(() => first.State == eGrabberState.running, 3000));
				DateTime started = DateTime.Now;
				Assert.True(Media.Wait(() => host.Media.Images > 0, 3000));
				// one scheduler start or stop per 10 s: the grabber stops at its off time once 10 s
				// have passed since it started
				Assert.True(Media.Wait(() => first.State == eGrabberState.idle, 14000));
				// The stop comes 9 to 12 s after the start, not at the off time 3 s in.
				Assert.InRange((DateTime.Now - started).TotalSeconds, 9, 12);
				Assert.True(Media.Wait(() => host.Reports("mode: off") >= 1, 3000));
			}
		}

		/// <summary>
		/// Rows traced: on now, off in 60 s is active; off exactly now is not; on 2 s ahead is not
		/// yet; on after off is inactive unless AlwaysOn.
		/// </summary>
		[Theory]
		[InlineData(0, 60, false, true)]
		[InlineData(-60, 0, false, false)]
		[InlineData(2, 60, false, false)]
		[InlineData(60, -60, false, false)]
		[InlineData(60, -60, true, true)]
		public void AGrabberIsActiveFromItsOnTimeUpToItsOffTime(int on, int off, bool alwaysOn, bool active)
		{
			using (GrabberHost host = new GrabberHost(Media.FreePort()))
			{
				// Only the profile is used; the grabber is never started.
				GrabberProfile profile = host.NewGrabber("cam.lsm", new List<eGrabberState>()).Profile;
				DateTime now = DateTime.Now;
				profile.On = now.AddSeconds(on);
				profile.Off = now.AddSeconds(off);
				profile.AlwaysOn = alwaysOn;
				Assert.Equal(active, host.App.ShouldGrabberBeActive(profile));
			}
		}

		[Fact]
		public void AGrabberStartedByHandIsAllowedUpToTheServicesLimit()
		{
			using (SignedInHost host = new SignedInHost("<always_on>False</always_on>"))
			{
				Grabber first = host[0], second = host[1];
				// The scheduler is stopped so that only the calls below start or stop grabbers.
				host.App.StopScheduledTasks();
				Assert.True(host.App.CanGrabberBeStarted(first));
				// The request goes through the presence server, which starts the grabber and logs
				// a "mode: on" report.
				Assert.True(host.App.SendGrabberActivationAllowedRequest(first, first.Profile.Mode));
				Assert.True(Media.Wait(() => first.State == eGrabberState.running, 5000));
				Assert.True(Media.Wait(() => host.Reports("mode: on") == 1, 3000));
				// The basic account allows one broadcast, so the second grabber is refused while
				// the first runs.
				Assert.False(host.App.CanGrabberBeStarted(second));
				first.Stop();
				Assert.True(Media.Wait(() => host.Reports("mode: off") == 1, 3000));
				// Once the off report is in, the second may start.
				Assert.True(host.App.CanGrabberBeStarted(second));
			}
		}

		/// <summary>
		/// The main window's Scheduler box, unchecked by the user, stops the scheduler: a grabber
		/// started by hand is still running after the scheduler's next tick, and Stop, with the list
		/// refreshed since, stops that grabber.
		/// </summary>
		[Fact]
		public void WithTheSchedulerBoxOffAGrabberStartedByHandKeepsRunning()
		{
			using (SignedInHost host = new SignedInHost("<always_on>False</always_on>", true))
			{
				// Searches the window's controls recursively by name.
				Func<string, Control> find = name => host.Window.Controls.Find(name, true)[0];
				CheckBox box = (CheckBox)find("_chkScheduler");
				Assert.True(FenviVo.Tests.GrabberPart.Session.Wait(() => box.Enabled && box.Checked));
				// CheckBox has no PerformClick, so its protected OnClick is called through
				// reflection to act as the user's click.
				typeof(CheckBox).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { EventArgs.Empty });
				Assert.False(host.App.IsSchedulerActive);

				ListBox list = (ListBox)find("_lstGrabbers");
				// the grabber that is not the list's first (the list is in the order of the grabbers' guids)
				list.SelectedIndex = 1;
				// The list item's text tells which profile sits at index 1.
				Grabber grabber = host[list.Items[1].ToString().StartsWith("first") ? 0 : 1];
				((Button)find("_btnStart")).PerformClick();
				Assert.True(FenviVo.Tests.GrabberPart.Session.Wait(() => grabber.State == eGrabberState.running));
				// A condition that never holds turns this into a 1.5 s pause, long enough for a
				// scheduler tick.
				FenviVo.Tests.GrabberPart.Session.Wait(() => false, 1500);
				Assert.Equal(eGrabberState.running, grabber.State);
				Assert.False(box.Checked);
				// the list, refreshed at each state change, keeps the user's choice: Stop acts on it
				((Button)find("_btnStop")).PerformClick();
				// Stop acted on the grabber still selected.
				Assert.True(FenviVo.Tests.GrabberPart.Session.Wait(() => grabber.State == eGrabberState.idle));
			}
		}
	}
}

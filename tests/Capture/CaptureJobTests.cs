/*
 * Tests that write a capture file with Media.WriteCapture, play it through a grabber whose device
 * is that file, and follow the encoder events through Player, which records each image's centre
 * colour and the end of stream. The capture tests check three things: a running grabber with
 * SaveCapture on writes a capture that plays back the same colours in order and keeps its audio
 * frame; a free-space minimum above any drive stops the grabber with an error before any file is
 * written; and motion in a played file notifies the server and starts a capture. The archive tests
 * drive playback of a stored capture through archive requests over a session, checking the
 * listing, play, position and stop commands and where playback begins.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using FenviVo.Common;
using FenviVo.Generic;
using FenviVo.Grabber;
using FenviVo.Tests.Broadcast;
using FenviVo.Tests.GrabberPart;
using Xunit;

namespace FenviVo.Tests.Capture
{
	using Grabber = FenviVo.Grabber.Grabber;

	/// <summary>
	/// A grabber whose device is a capture file, its images and end of stream kept as they come.
	/// </summary>
	internal sealed class Player
	{
		/// <summary>
		/// Centre colour of each image event, in arrival order. The handler adds under a lock on
		/// this list, so readers on other threads take the same lock.
		/// </summary>
		public readonly List<Color> Frames = new List<Color>();
		/// <summary>
		/// Set on the encoder's thread at end of stream; volatile so the polling lambdas given to
		/// Media.Wait and Session.Wait see the change.
		/// </summary>
		public volatile bool Ended;

		public Player(Grabber g)
		{
			// Every event other than end_of_stream is treated as an image: Data is cast to Image
			// here and to Bitmap in Center.
			g.EncoderEventHandler += (s, e) =>
			{
				if (e.Type == FrameEncoderEventArgs.eType.end_of_stream)
					Ended = true;
				else
					lock (Frames) Frames.Add(Center((Image)e.Data));
			};
		}

		/// <summary>
		/// Reads one pixel at the middle, e.g. (50, 50) of a 100x100 image, so a frame's colour is
		/// taken away from its edges.
		/// </summary>
		public static Color Center(Image image)
		{
			Bitmap b = (Bitmap)image;
			return b.GetPixel(b.Width / 2, b.Height / 2);
		}

		/// <summary>
		/// Every channel must differ by less than 40. Red (255,0,0) against (230,20,10) is near;
		/// against Yellow (255,255,0) it is not, since green differs by 255.
		/// </summary>
		public static bool Near(Color a, Color b)
		{
			return Math.Abs(a.R - b.R) < 40 && Math.Abs(a.G - b.G) < 40 && Math.Abs(a.B - b.B) < 40;
		}

		/// <summary>
		/// Flattens each colour to a format and data pair, e.g. two colours give { jpeg, image1,
		/// jpeg, image2 }, passed on to Media.WriteCapture as its params.
		/// </summary>
		public static object[] Images(params Color[] colors)
		{
			return colors.SelectMany(c => new object[] { eFrameFormat.jpeg, Media.Jpeg(c) }).ToArray();
		}

		/// <summary>
		/// A session against the presence stand-in whose only grabber plays the given capture file,
		/// with the given settings of grabprofdb.xml, started by the ready state's scheduler.
		/// </summary>
		public static Session Session(string device, string settings)
		{
			Session s = new Session("alice", "alice1", eTransport.udp, false);
			// The profile is written before the application's Init runs, so Init reads it. The
			// device and capture_dir are absolute paths under the session folder, and settings is
			// spliced inside grabber_profile.
			File.WriteAllText(Path.Combine(s.Dir, "grabprofdb.xml"), "<fenvivo><grabber_profile><guid>6F1C2A0E-3B5D-4C8E-9A71-2D4F6B8C0E11</guid><alias>cam</alias><id>0</id>" +
				"<grabber>" + Path.Combine(s.Dir, device) + "</grabber><always_on>True</always_on><capture_dir>" + Path.Combine(s.Dir, "captures") + "</capture_dir>" + settings + "</grabber_profile></fenvivo>");
			return s;
		}
	}

	public class CaptureJobTests
	{
		[Fact]
		public void ACaptureOfARunningGrabberPlaysBackFrameForFrame()
		{
			// Five distinct colours, so the playback order can be checked index by index.
			Color[] colors = { Color.Red, Color.Lime, Color.Blue, Color.Yellow, Color.White };
			using (GrabberHost host = new GrabberHost(Media.FreePort()))
			{
				string captures = Path.Combine(host.Dir, "captures");
				// The source file ends with one pcm frame after the images, which the capture must
				// carry over unchanged.
				Media.WriteCapture(Path.Combine(host.Dir, "cam.lsm"), 10, Player.Images(colors).Concat(new object[] { eFrameFormat.pcm, Media.Pcm(320, 7) }).ToArray());
				Grabber g = host.NewGrabber(Path.Combine(host.Dir, "cam.lsm"), new List<eGrabberState>());
				g.Profile.SaveCapture = true;
				g.Profile.CaptureDir = captures;
				Player source = new Player(g);
				try
				{
					// Playing a file device ends with an end_of_stream event, awaited here for up
					// to 5 s. Stop runs in finally, so the grabber halts even if an assertion
					// fails.
					Assert.True(g.Start(true, eTransport.udp, false));
					Assert.True(Media.Wait(() => source.Ended, 5000));
				}
				finally { g.Stop(); }

				// Single throws unless exactly one file was written to the capture folder.
				string capture = Directory.GetFiles(captures).Single();
				CaptureFileReader reader = CaptureFileReaderFactory.GetInstance(capture);
				Assert.True(reader.Start(capture));
				// Reads to the end; audio keeps the last pcm frame and stays null if there is
				// none, in which case audio.Data throws and fails the test.
				Frame frame, audio = null;
				while ((frame = reader.ReadNext()) != null)
					if (frame.Codec == eFrameFormat.pcm)
						audio = frame;
				reader.Stop();
				Assert.Equal(Media.Pcm(320, 7), audio.Data);

				// The capture itself becomes the device, so playback takes the same grabber path
				// as the source.
				Grabber back = host.NewGrabber(capture, new List<eGrabberState>());
				Player playback = new Player(back);
				try
				{
					Assert.True(back.Start(true, eTransport.udp, false));
					Assert.True(Media.Wait(() => playback.Ended, 5000));
				}
				finally { back.Stop(); }

				// A count of five shows that no image was dropped or repeated. Near then checks
				// each index, e.g. index 1 must be close to Lime.
				Assert.Equal(colors.Length, playback.Frames.Count);
				Assert.All(Enumerable.Range(0, colors.Length), i => Assert.True(Player.Near(colors[i], playback.Frames[i]), i + ": " + playback.Frames[i]));
			}
		}

		[Fact]
		public void LowFreeDriveSpaceStopsTheCaptureWithTheGrabbersError()
		{
			using (GrabberHost host = new GrabberHost(Media.FreePort()))
			{
				string captures = Path.Combine(host.Dir, "captures");
				Media.WriteCapture(Path.Combine(host.Dir, "cam.lsm"), 10, Player.Images(Color.Red, Color.Red, Color.Red));
				List<eGrabberState> states = new List<eGrabberState>();
				Grabber g = host.NewGrabber(Path.Combine(host.Dir, "cam.lsm"), states);
				g.Profile.SaveCapture = true;
				g.Profile.CaptureDir = captures;
				// int.MaxValue MB exceeds any drive's free space, so the check fails as soon as
				// capturing begins.
				g.Profile.MinFreeDriveSpaceMB = int.MaxValue;
				try
				{
					Assert.True(g.Start(true, eTransport.udp, false));
					// The message must name the configured minimum, e.g. "under the minimum of
					// 2147483647 MB".
					Assert.True(Media.Wait(() => g.State == eGrabberState.error, 5000));
					Assert.Contains("under the minimum of " + int.MaxValue + " MB", g.LastErrorDescription);
				}
				finally { g.Stop(); }

				// The states list records each transition in order: the grabber reaches running
				// before the error, and Stop in finally brings it to idle.
				Assert.Equal(new[] { eGrabberState.starting, eGrabberState.running, eGrabberState.error, eGrabberState.idle }, states.ToArray());
				Assert.Empty(Directory.GetFiles(captures));
			}
		}

		// A still scene raises no notification; an object moved in and out again raises one, the
		// second motion being within the minimum interval; the motion starts a capture.
		[Theory]
		[InlineData(false, 0, 0)]
		[InlineData(true, 1, 6)]
		public void MotionRaisesANotificationAtThePresenceServerAndStartsACapture(bool moving, int notifications, int captured)
		{
			// When still, every frame is black. When moving, the fourth to sixth frames turn fully
			// white and then go back to black.
			Color b = moving ? Color.White : Color.Black;
			using (Session s = Player.Session("motion.lsm", "<notify_on_motion>True</notify_on_motion><motion_detection_sensitivity>5</motion_detection_sensitivity>" +
				"<min_motion_alert_interval>1</min_motion_alert_interval><act_capture_on_motion_detection>True</act_capture_on_motion_detection>"))
			{
				Media.WriteCapture(Path.Combine(s.Dir, "motion.lsm"), 20, Player.Images(Color.Black, Color.Black, Color.Black, b, b, b, Color.Black, Color.Black, Color.Black));
				// Init reads the profile that Player.Session wrote.
				s.App.Init();
				// Index 0 is the single grabber the profile defines.
				Player player = new Player((Grabber)s.App.Grabbers.GetByIndex(0));
				Assert.True(s.WaitState(GrabControl.eState.sReady));
				Assert.True(Session.Wait(() => player.Ended, 5000));
				// The result is ignored: this is a half-second grace period in which a late extra
				// notification can show up before the count is checked.
				Session.Wait(() => s.Logged("MotionDetectionNotification") > notifications, 500);
				// Scheduled tasks are stopped before the capture folder is read.
				s.App.StopScheduledTasks();

				Assert.Equal(notifications, s.Logged("MotionDetectionNotification"));
				ArrayList infos = CaptureFileWriter.GetCaptureInfos(Path.Combine(s.Dir, "captures"));
				// No capture info counts as zero frames; with motion the theory expects one
				// capture of 6 frames.
				Assert.Equal(captured, infos.Count == 0 ? 0 : ((CaptureInfo)infos[0]).FramesCount);
			}
		}
	}

	public class ArchiveJobTests
	{
		/// <summary>
		/// A capture of 300 frames at 10 fps: frames 1 to 99 red, the rest blue.
		/// </summary>
		private static bool Answered(Session s, string command, int count)
		{
			// Counts server log lines ending in "command: X, error: " with nothing after it, that
			// is, answered with an empty error, and waits up to 5 s for exactly count of them.
			return Session.Wait(() => s.Server.Log.Count(l => l.EndsWith("command: " + command + ", error: ")) == count, 5000);
		}

		private static Session Archive(out string name)
		{
			// The live file of 20 Lime frames feeds the grabber, so any colour other than Lime in
			// Player.Frames comes from the archive.
			Session s = Player.Session("live.lsm", "");
			Media.WriteCapture(Path.Combine(s.Dir, "live.lsm"), 10, Player.Images(Enumerable.Repeat(Color.Lime, 20).ToArray()));
			name = "cam_20261213_190000.lsm";
			Directory.CreateDirectory(Path.Combine(s.Dir, "captures"));
			// 300 frames: frames 1 to 99 are Red and 100 to 300 are Blue, so position 150 falls on
			// Blue.
			Media.WriteCapture(Path.Combine(s.Dir, "captures", name), 10, Player.Images(Enumerable.Range(1, 300).Select(i => i < 100 ? Color.Red : Color.Blue).ToArray()));
			return s;
		}

		[Fact]
		public void AViewerListsTheCapturesAndPlaysSetsThePositionAndStops()
		{
			string name;
			using (Session s = Archive(out name))
			{
				s.App.Init();
				Grabber g = (Grabber)s.App.Grabbers.GetByIndex(0);
				Player player = new Player(g);
				Assert.True(s.WaitState(GrabControl.eState.sReady));
				Assert.True(Session.Wait(() => g.State == eGrabberState.running, 5000));

				// "files" with no argument and "files" with the grabber Guid must each list the
				// capture once more, taking its log count from 1 to 2.
				Assert.True(s.Server.SendArchiveRequest("files"));
				Assert.True(Session.Wait(() => s.Logged("CaptureInfo - " + name) == 1, 5000));
				Assert.True(s.Server.SendArchiveRequest("files " + g.Guid));
				Assert.True(Session.Wait(() => s.Logged("CaptureInfo - " + name) == 2, 5000));

				// Position 1 starts at the first frame, which is Red.
				Assert.True(s.Server.SendArchiveRequest("play " + name + " 1"));
				Assert.True(Answered(s, "play", 1));
				Assert.True(Session.Wait(() => { lock (player.Frames) return player.Frames.Any(c => Player.Near(c, Color.Red)); }, 5000));

				Assert.True(s.Server.SendArchiveRequest("position " + name + " 150"));
				// The server log records the position request under the command name set_position.
				Assert.True(Answered(s, "set_position", 1));
				Assert.True(Session.Wait(() => { lock (player.Frames) return player.Frames.Any(c => Player.Near(c, Color.Blue)); }, 5000));

				Assert.True(s.Server.SendArchiveRequest("stop " + name));
				Assert.True(Answered(s, "stop", 1));
				int frames;
				lock (player.Frames) frames = player.Frames.Count;
				// After stop, the count may grow by at most one frame already in flight during the
				// next half second.
				Session.Wait(() => { lock (player.Frames) return player.Frames.Count > frames + 1; }, 500);
				lock (player.Frames) Assert.True(player.Frames.Count <= frames + 1);

				// An unknown name is answered with an error that names the file.
				Assert.True(s.Server.SendArchiveRequest("play nothing.lsm"));
				Assert.True(Session.Wait(() => s.Logged("error: No capture nothing.lsm") == 1, 5000));
			}
		}

		// FileFrameEncoder.SetMedia keeps the position only when more than 10 whole seconds are
		// left (300 frames at 10 fps: 190 leaves 11, 195 leaves 10.5); otherwise it plays from 1.
		[Theory]
		[InlineData(190, "Blue")]
		[InlineData(195, "Red")]
		public void PlaybackStartsAtThePositionOnlyWithMoreThanTenSecondsLeft(int position, string first)
		{
			string name;
			using (Session s = Archive(out name))
			{
				s.App.Init();
				Grabber g = (Grabber)s.App.Grabbers.GetByIndex(0);
				Player player = new Player(g);
				Assert.True(s.WaitState(GrabControl.eState.sReady));
				Assert.True(Session.Wait(() => g.State == eGrabberState.running, 5000));

				// 190 is played from where it stands (Blue), while 195 restarts from frame 1
				// (Red).
				Assert.True(s.Server.SendArchiveRequest("play " + name + " " + position));
				// The first non-Lime frame is the first frame that came from the archive.
				Assert.True(Session.Wait(() => { lock (player.Frames) return player.Frames.Any(c => !Player.Near(c, Color.Lime)); }, 5000));
				lock (player.Frames) Assert.True(Player.Near(Color.FromName(first), player.Frames.First(c => !Player.Near(c, Color.Lime))));
			}
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using FenviVo.Common;
using FenviVo.Events;
using FenviVo.Grabber;
using FenviVo.Net;
using FenviVo.Stubs;
using Xunit;

namespace FenviVo.Tests.GrabberPart
{
	/// <summary>
	/// One grabber session as Program.Main joins it, in a temporary working directory, against
	/// the presence-server stand-in on free loopback ports (ping every 200 ms, server counted
	/// absent after 3000 ms).
	/// </summary>
	internal sealed class Session : IDisposable
	{
		/// <summary>
		/// A fresh GUID keeps each session's files apart from those of other sessions.
		/// </summary>
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "fenvivo-grabber-" + Guid.NewGuid().ToString("N"));
		public PresenceStandIn Server;
		public GrabControl App;
		public readonly eTransport Transport;
		/// <summary>
		/// Both lists are only touched under their own lock, because events may be added while Wait
		/// predicates read them.
		/// </summary>
		public readonly List<UICallbackEventArgs> UI = new List<UICallbackEventArgs>();
		public readonly List<ConnectivityEventArgs> Connectivity = new List<ConnectivityEventArgs>();
		private readonly string _cwd = Environment.CurrentDirectory;

		/// <summary>
		/// There is one account for each account status, and the tests use them to check the state
		/// a sign-in leads to.
		/// </summary>
		public const string USERS = "<users><user><login>alice</login><psw>alice1</psw><account_status>sValid</account_status></user>" +
			"<user><login>bob</login><psw>bob1</psw><account_status>sExpired</account_status></user>" +
			"<user><login>carol</login><psw>carol1</psw><account_status>sDisabled</account_status></user>" +
			"<user><login>dave</login><psw>dave1</psw><account_status>sAboutToExpire</account_status></user></users>";

		public Session(string login, string password, eTransport transport = eTransport.udp, bool init = true, string latest = "FenviVoGrabberSetup.txt")
		{
			Transport = transport;
			Directory.CreateDirectory(Path.Combine(Dir, "latest"));
			File.WriteAllText(Path.Combine(Dir, "users.xml"), USERS);
			File.WriteAllText(Path.Combine(Dir, "latest", latest), "latest grabber");
			StartServer(0, 0);

			string url = "http://127.0.0.1:" + Server.HttpPort + "/";
			// The password is stored Base64-encoded in UTF-8, the same form the exit test expects
			// to find saved.
			File.WriteAllText(Path.Combine(Dir, "grabber.xml"), "<grab><version>2</version><user_inf><login>" + login + "</login><psw>" +
				Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(password)) + "</psw></user_inf><check_for_update>True</check_for_update>" +
				"<client_settings_url>" + url + "client_settings.xml?user=</client_settings_url><ip_settings_url>" + url + "ip.xml?user=</ip_settings_url></grab>");
			// Two profiles are written; the profile tests look up the first one by its GUID and
			// expect Grabbers.Count to be 2.
			File.WriteAllText(Path.Combine(Dir, "grabprofdb.xml"), "<fenvivo>" +
				"<grabber_profile><guid>6F1C2A0E-3B5D-4C8E-9A71-2D4F6B8C0E11</guid><alias>Front door</alias><id>0</id><grabber>Camera 1</grabber>" +
				"<motion_detection_sensitivity>30</motion_detection_sensitivity><min_motion_alert_interval>5</min_motion_alert_interval></grabber_profile>" +
				"<grabber_profile><guid>A3E5C7B9-1D2F-4E6A-8B0C-9F7E5D3C1B20</guid><alias>Garden</alias><id>1</id><grabber>garden.lsm</grabber></grabber_profile></fenvivo>");

			// The working directory is switched before GetInstance, and the tests find the files
			// that the instance saves here in Dir.
			Environment.CurrentDirectory = Dir;
			App = GrabControl.GetInstance();
			App.UIReflectionRequired += (s, e) => { lock (UI) UI.Add(e); };
			App.ConnectivityChanged += (s, e) => { lock (Connectivity) Connectivity.Add(e); };
			// Passing init as false lets a caller attach its own handlers before Init raises the
			// first events, as the main-window test does.
			if (init)
				App.Init();
		}

		public void StartServer(int httpPort, int signalingPort)
		{
			Server = new PresenceStandIn(Dir, httpPort, signalingPort, Transport, 200, 3000);
			Server.Start();
		}

		/// <summary>
		/// Polls the condition every 20 ms until the deadline and returns false on timeout.
		/// </summary>
		public static bool Wait(Func<bool> condition, int ms = 10000)
		{
			DateTime end = DateTime.Now.AddMilliseconds(ms);
			while (!condition())
			{
				if (DateTime.Now > end)
					return false;
				// DoEvents runs queued Windows messages on this thread, so handlers that go
				// through a form's handle or a Forms timer can fire while the test waits.
				Application.DoEvents();
				Thread.Sleep(20);
			}
			return true;
		}

		public bool WaitState(GrabControl.eState state, int ms = 10000)
		{
			return Wait(() => App.State == state, ms);
		}

		public bool WaitUI(UICallbackEventArgs.eType type, Func<object, bool> data, int ms = 10000)
		{
			// Any recorded callback matches, including ones raised before this call, so waiting
			// for an event that already happened returns at once.
			return Wait(() => { lock (UI) return UI.Any(e => e.Type == type && data(e.Data)); }, ms);
		}

		public int Logged(string text)
		{
			return Server.Log.Count(l => l.Contains(text));
		}

		public void UIEvent(UIEventArgs.eType type, string login, string password)
		{
			// The credentials are placed in the settings first, because the UI event itself
			// carries only its type.
			App.Settings.User = new UserInfo(login, password, App.Settings.Guid);
			App.OnUIEvent(this, new UIEventArgs(type));
		}

		public static string Text(object data)
		{
			Notification n = data as Notification;
			UrlLink link = n != null ? n.Data as UrlLink : null;
			// A link notification gives "text url" and any other notification gives its data as
			// text; the + "" turns null into an empty string.
			return link != null ? link.Text + " " + link.Url : (n != null ? n.Data + "" : data + "");
		}

		public void Dispose()
		{
			GrabControl.DestroyInstance();
			Server.Stop();
			Environment.CurrentDirectory = _cwd;
			// Deletion errors are ignored so that cleanup never fails the test.
			try { Directory.Delete(Dir, true); } catch (Exception) { }
		}
	}

	public class GrabberJobTests
	{
		[Fact]
		public void RegistersANewAccountAndRefusesATakenLogin()
		{
			using (Session s = new Session("", ""))
			{
				Assert.True(s.WaitState(GrabControl.eState.sRegistration));

				s.UIEvent(UIEventArgs.eType.tRegister, "alice", "other");
				// A taken login leaves the state in Registration, sets a status message and
				// re-enables the controls with null data.
				Assert.True(s.WaitUI(UICallbackEventArgs.eType.tSetStatusMessage, d => ("" + d).Contains("already taken")));
				Assert.True(s.WaitUI(UICallbackEventArgs.eType.tEnableControls, d => d == null));
				Assert.Equal(GrabControl.eState.sRegistration, s.App.State);

				s.UIEvent(UIEventArgs.eType.tRegister, "erin", "erin1");
				Assert.True(s.WaitState(GrabControl.eState.sReady));
				Assert.Contains("<login>erin</login>", File.ReadAllText(Path.Combine(s.Dir, "users.xml")));
				Assert.Contains("<login>erin</login>", File.ReadAllText(Path.Combine(s.Dir, "grabber.xml")));
			}
		}

		[Fact]
		public void SignsInAndRefusesAWrongPassword()
		{
			using (Session s = new Session("", ""))
			{
				Assert.True(s.WaitState(GrabControl.eState.sRegistration));

				s.UIEvent(UIEventArgs.eType.tAuthenticate, "alice", "wrong");
				// A wrong password raises an error popup and leaves the state unchanged, so the
				// same session can retry.
				Assert.True(s.WaitUI(UICallbackEventArgs.eType.tShowPopupNotifier, d => ((Notification)d).Type == Notification.eType.tError && Session.Text(d).Contains("Wrong password")));
				Assert.Equal(GrabControl.eState.sRegistration, s.App.State);

				s.UIEvent(UIEventArgs.eType.tAuthenticate, "alice", "alice1");
				Assert.True(s.WaitState(GrabControl.eState.sReady));
				// Ready reports its grabbers, from the address the server told it.
				Assert.True(Session.Wait(() => s.Logged("GrabberStatusResp") > 0));
				Assert.NotNull(s.App.ExternalIP);
			}
		}

		/// <summary>
		/// The stored credentials sign in at start; the account status in the first ping reply
		/// picks the state, and stored credentials the server refuses lead to registration.
		/// </summary>
		[Theory]
		[InlineData("alice", "alice1", GrabControl.eState.sReady)]
		[InlineData("dave", "dave1", GrabControl.eState.sReady)]
		[InlineData("bob", "bob1", GrabControl.eState.sRecharge)]
		[InlineData("carol", "carol1", GrabControl.eState.sDisabled)]
		[InlineData("alice", "stale", GrabControl.eState.sRegistration)]
		public void StartsInTheStateTheStoredAccountCalls(string login, string password, GrabControl.eState expected)
		{
			using (Session s = new Session(login, password))
			{
				Assert.True(s.WaitState(expected));
				// Only the recharge case is expected to show a link, and it carries the login in
				// its query.
				if (expected == GrabControl.eState.sRecharge)
				{
					Assert.True(s.WaitUI(UICallbackEventArgs.eType.tShowPopupNotifier, d => Session.Text(d).Contains("/recharge?login=bob")));
				}
			}
		}

		/// <summary>
		/// A change of the account status while signed in reaches the grabber by the next ping.
		/// </summary>
		[Theory]
		[InlineData("sExpired", GrabControl.eState.sRecharge)]
		[InlineData("sDisabled", GrabControl.eState.sDisabled)]
		[InlineData(null, GrabControl.eState.sRegistration)]
		public void LeavesReadyWhenTheAccountStatusChanges(string status, GrabControl.eState expected)
		{
			using (Session s = new Session("alice", "alice1"))
			{
				Assert.True(s.WaitState(GrabControl.eState.sReady));

				File.WriteAllText(Path.Combine(s.Dir, "users.xml"), status == null ? "<users></users>" :
					"<users><user><login>alice</login><psw>alice1</psw><account_status>" + status + "</account_status></user></users>");
				Assert.True(s.WaitState(expected));
			}
		}

		[Fact]
		public void PingsKeepTheSessionAliveAndReportTheDelay()
		{
			using (Session s = new Session("alice", "alice1"))
			{
				Assert.True(s.WaitState(GrabControl.eState.sReady));
				int count;
				// The count taken after Ready means that three more connectivity events must
				// arrive while the session stays up.
				lock (s.Connectivity) count = s.Connectivity.Count;
				Assert.True(Session.Wait(() => { lock (s.Connectivity) return s.Connectivity.Count >= count + 3; }));
				lock (s.Connectivity) Assert.All(s.Connectivity, c => Assert.InRange(c.HalfRoundtrip, 0, 1000));
				// The last ping reply has to be less than a second old, because pings keep coming
				// every 200 ms.
				Assert.InRange((DateTime.Now - s.App.LastPingReply).TotalMilliseconds, 0, 1000);
				Assert.Equal(GrabControl.eState.sReady, s.App.State);
			}
		}

		/// <summary>
		/// Over UDP the loss shows as missing ping replies; over TCP the dropped link raises the
		/// loss at once. Either way the session comes back when the server does.
		/// </summary>
		[Theory]
		[InlineData(eTransport.udp)]
		[InlineData(eTransport.tcp)]
		public void ServerStoppedAndRestartedDisconnectsAndConnectsAgain(eTransport transport)
		{
			using (Session s = new Session("alice", "alice1", transport))
			{
				Assert.True(s.WaitState(GrabControl.eState.sReady));
				Assert.Equal(transport, s.App.NetHandler.Transport);

				int http = s.Server.HttpPort, signaling = s.Server.SignalingPort;
				s.Server.Stop();
				Assert.True(s.WaitState(GrabControl.eState.sDisconnected));

				s.StartServer(http, signaling);
				// The longer wait covers the time the grabber needs to notice the server again and
				// sign in anew.
				Assert.True(s.WaitState(GrabControl.eState.sReady, 20000));
			}
		}

		[Fact]
		public void SignOutEndsTheSessionAndForgetsTheUser()
		{
			using (Session s = new Session("alice", "alice1"))
			{
				Assert.True(s.WaitState(GrabControl.eState.sReady));

				s.App.OnUIEvent(this, new UIEventArgs(UIEventArgs.eType.tSignOut));
				Assert.True(s.WaitState(GrabControl.eState.sRegistration));
				Assert.True(s.Logged("EndOfSessionReport") > 0);
				// Sign-out clears the stored login, so the next start goes to registration.
				Assert.Contains("<login></login>", File.ReadAllText(Path.Combine(s.Dir, "grabber.xml")));
			}
		}

		[Fact]
		public void ExitReportsTheEndOfSessionAndSavesTheSettings()
		{
			using (Session s = new Session("", ""))
			{
				Assert.True(s.WaitState(GrabControl.eState.sRegistration));
				s.UIEvent(UIEventArgs.eType.tAuthenticate, "alice", "alice1");
				Assert.True(s.WaitState(GrabControl.eState.sReady));

				// This destroys the instance as exit does; the Dispose call later repeats
				// DestroyInstance on an already destroyed singleton.
				GrabControl.DestroyInstance();

				Assert.True(Session.Wait(() => s.Logged("EndOfSessionReport") > 0));
				string saved = File.ReadAllText(Path.Combine(s.Dir, "grabber.xml"));
				Assert.Contains("<login>alice</login>", saved);
				// The saved password keeps the Base64 form written by the Session constructor.
				Assert.Contains("<psw>" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("alice1")) + "</psw>", saved);
			}
		}

		[Fact]
		public void ProfileEditedInTheDialogIsSaved()
		{
			using (Session s = new Session("alice", "alice1"))
			{
				Assert.Equal(2, s.App.Grabbers.Count);
				FenviVo.Grabber.Grabber grabber = (FenviVo.Grabber.Grabber)s.App.Grabbers["6F1C2A0E-3B5D-4C8E-9A71-2D4F6B8C0E11"];

				GrabberProfileDlg dlg = new GrabberProfileDlg(s.App, grabber);
				dlg.Show();
				((TextBox)dlg.Controls.Find("_txtAlias", true)[0]).Text = "Back door";
				((Button)dlg.Controls.Find("_btnOk", true)[0]).PerformClick();
				// DoEvents lets the close that Ok triggered finish before the dialog is checked.
				Application.DoEvents();

				Assert.True(dlg.IsDisposed);
				string saved = File.ReadAllText(Path.Combine(s.Dir, "grabprofdb.xml"));
				Assert.Contains("<alias>Back door</alias>", saved);
				// The save keeps the other profile and the fields the dialog did not change.
				Assert.Contains("<alias>Garden</alias>", saved);
				Assert.Contains("<motion_detection_sensitivity>30</motion_detection_sensitivity>", saved);
			}
		}

		[Fact]
		public void OkWhenTheSaveFailsKeepsTheDialogOpenForARetry()
		{
			using (Session s = new Session("alice", "alice1"))
			{
				FenviVo.Grabber.Grabber grabber = (FenviVo.Grabber.Grabber)s.App.Grabbers["6F1C2A0E-3B5D-4C8E-9A71-2D4F6B8C0E11"];
				string db = Path.Combine(s.Dir, "grabprofdb.xml");
				// A directory with the database's name makes the next write of the file fail.
				File.Delete(db);
				Directory.CreateDirectory(db);

				GrabberProfileDlg dlg = new GrabberProfileDlg(s.App, grabber);
				Button ok = (Button)dlg.Controls.Find("_btnOk", true)[0];
				bool open = false;
				// Everything runs from Shown because ShowDialog blocks until the dialog closes.
				dlg.Shown += (o, e) =>
				{
					((TextBox)dlg.Controls.Find("_txtAlias", true)[0]).Text = "Back door";
					ok.PerformClick();
					// BeginInvoke queues the check until the first click's handling is done, then
					// removes the blocking directory and clicks again, and that second save closes
					// the dialog.
					dlg.BeginInvoke((Action)(() =>
					{
						open = dlg.Visible && ok.Enabled;
						Directory.Delete(db);
						ok.PerformClick();
					}));
				};
				using (Form owner = new Form())
				{
					owner.Show();
					dlg.ShowDialog(owner); // modal, as the main window opens it

					Assert.True(open);
					Assert.True(dlg.IsDisposed);
					// The owner is enabled again only once the modal dialog has closed properly.
					Assert.True(owner.Enabled);
				}
				Assert.Contains("<alias>Back door</alias>", File.ReadAllText(db));
			}
		}

		[Fact]
		public void DownloadsTheLatestVersionIntoTheWorkingDirectory()
		{
			using (Session s = new Session("alice", "alice1"))
			{
				s.App.DownloadLatestVersion();

				string file = Path.Combine(s.Dir, "FenviVoGrabberSetup.txt");
				// The popup names the full path of the downloaded file in the working directory.
				Assert.True(s.WaitUI(UICallbackEventArgs.eType.tShowPopupNotifier, d => Session.Text(d).Contains(file)));
				Assert.Equal("latest grabber", File.ReadAllText(file));
			}
		}

		/// <summary>
		/// At start, a latest version (named in the stand-in's latest/ file) newer than the
		/// grabber's own is offered for download; the same version is not.
		/// </summary>
		[Theory]
		[InlineData(1, true)]
		[InlineData(0, false)]
		public void OffersANewerVersionAtStart(int ahead, bool offered)
		{
			Version own = typeof(GrabControl).Assembly.GetName().Version;
			// The version differs only in Revision, so ahead = 1 is newer and ahead = 0 is the
			// same version.
			Version latest = new Version(own.Major, own.Minor, own.Build, own.Revision + ahead);
			using (Session s = new Session("", "", latest: "FenviVoGrabberSetup-" + latest + ".txt"))
			{
				Assert.True(s.WaitState(GrabControl.eState.sRegistration));
				// Only a question popup that names that exact version counts as the offer.
				lock (s.UI) Assert.Equal(offered, s.UI.Any(e => e.Type == UICallbackEventArgs.eType.tShowPopupNotifier &&
					((Notification)e.Data).Type == Notification.eType.tQuestion && Session.Text(e.Data).Contains(latest.ToString())));
			}
		}

		/// <summary>
		/// The main window as Main opens it: it hears the first states through its handle and
		/// shows the status, the state, the connection delay and the grabbers.
		/// </summary>
		[Fact]
		public void MainWindowShowsTheSession()
		{
			// Init is held back so the form's handlers are attached before the first events are
			// raised.
			using (Session s = new Session("", "", eTransport.udp, false))
			using (MainForm form = new MainForm(s.App))
			{
				s.App.UIReflectionRequired += form.OnUIReflectionRequired;
				s.App.ConnectivityChanged += form.OnConnectivityChanged;
				s.App.Init();
				form.Show();

				Func<string, Control> find = name => form.Controls.Find(name, true)[0];
				Assert.True(Session.Wait(() => find("_lblStatus").Text.Contains("please register")));
				Assert.True(Session.Wait(() => find("_lblDelay").Text.StartsWith("Connection delay:")));
				Assert.Equal("State: Registration", find("_lblState").Text);
				Assert.True(find("_groupAccount").Enabled);
				Assert.Equal(2, ((ListBox)find("_lstGrabbers")).Items.Count);

				// The handlers are detached before Close so that no event reaches a form that is
				// being disposed.
				s.App.UIReflectionRequired -= form.OnUIReflectionRequired;
				s.App.ConnectivityChanged -= form.OnConnectivityChanged;
				form.Close();
			}
		}
	}

	public class AppStateRuleTests
	{
		/// <summary>
		/// Sends its message through the control timer; the stand-in logs each one.
		/// </summary>
		private class ResendState : AppState
		{
			public ResendState() : base(GrabControl.eState.sReady) { }
			/// <summary>
			/// It fills in the fields the base class sends from, then starts the timer; the test
			/// expects at least three sends.
			/// </summary>
			public override void Init(GrabControl app) { _app = app; _message = new EndOfSessionReport(eOriginatorType.broadcaster); StartControlTimer(0, 100); }
			public override void UnInit() { StopControlTimer(); }
			public override void HandleNetEvent(object sender, NetEventArgs e) { }
			public override void HandleUIEvent(object sender, UIEventArgs e) { }
			public override void HandleInternalEvent(object sender, InternalEventArgs e) { }
			public override void HandleErrorEvent(object sender, FenviVo.Events.ErrorEventArgs e) { }
		}

		[Fact]
		public void ControlTimerResendsTheMessageUntilStopped()
		{
			using (Session s = new Session("", ""))
			{
				Assert.True(s.WaitState(GrabControl.eState.sRegistration));
				ResendState state = new ResendState();

				state.Init(s.App);
				Assert.True(Session.Wait(() => s.Logged("EndOfSessionReport") >= 3));
				state.UnInit();
				Thread.Sleep(200);

				int sent = s.Logged("EndOfSessionReport");
				Thread.Sleep(500);
				// An unchanged count over 500 ms, five periods of 100 ms, shows that UnInit
				// stopped the timer.
				Assert.Equal(sent, s.Logged("EndOfSessionReport"));
			}
		}
	}
}

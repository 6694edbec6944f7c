/*
 * Unit tests for the common library. They cover loading ClientSettings, the server and country
 * list resolvers and ServicePolicy from XML files in a per-test TempDir; saving and reloading
 * settings files; posting activity events over HTTP; challenge-response authentication; UserInfo
 * change events; XML and binary round trips of the shared data types; image scaling; and control
 * painting. Round trips go through Cases, where each entry builds an object, converts it out and
 * back, and describes both as strings that ReadsBackWhatItWrites compares. Binary also checks that
 * a truncated buffer is refused and that a start offset is honoured.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using FenviVo.Common;
using FenviVo.Generic;
using Xunit;

namespace FenviVo.Tests.CommonPart
{
	/// <summary>
	/// A temporary folder for the documents a test writes; removed on Dispose.
	/// </summary>
	internal sealed class TempDir : IDisposable
	{
		/// <summary>
		/// A fresh folder under the temp path for each instance, named by a Guid in N form (32 hex
		/// digits, no dashes), so tests do not share files.
		/// </summary>
		public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "fenvivo-common-" + Guid.NewGuid().ToString("N"));

		/// <summary>
		/// Created at construction, so Write and Name can be used at once.
		/// </summary>
		public TempDir() { Directory.CreateDirectory(Path); }

		/// <summary>
		/// Returns the full path, so it can be passed straight to the code under test.
		/// </summary>
		public string Write(string name, string text)
		{
			string file = System.IO.Path.Combine(Path, name);
			File.WriteAllText(file, text);
			return file;
		}

		/// <summary>
		/// Only builds the path and writes nothing; tests use it for files that must be missing.
		/// </summary>
		public string Name(string name) { return System.IO.Path.Combine(Path, name); }

		/// <summary>
		/// Any exception from the recursive delete is swallowed, so Dispose does not throw out of
		/// the using block.
		/// </summary>
		public void Dispose() { try { Directory.Delete(Path, true); } catch (Exception) { } }
	}

	public class ClientSettingsTests
	{
		[Fact]
		public void LoadsEveryFieldFromTheDocumentAtUrlPlusLogin()
		{
			using (TempDir dir = new TempDir())
			{
				// The file is named settings_ plus bob.xml; the constructor below gets the prefix
				// and the rest as separate arguments.
				dir.Write("settings_bob.xml", "<settings><log_level>9</log_level><direct_broadcast>True</direct_broadcast>" +
					"<signaling_transport>udp</signaling_transport><signaling_port>15100</signaling_port><ping_freq>2000</ping_freq>" +
					"<server_absence_timeout>7000</server_absence_timeout><support_email>s@x</support_email><help_url>h</help_url>" +
					"<recharge_url>r</recharge_url><cam_control_url>c</cam_control_url><latest_grabber>g</latest_grabber>" +
					"<latest_grabber_version>2.1.0.5</latest_grabber_version><latest_remote_access>ra</latest_remote_access>" +
					"<conn_tester>t</conn_tester><conn_timeout_ms>900</conn_timeout_ms><media_base_port>17000</media_base_port>" +
					"<stream_frame><size><width>640</width><height>480</height></size></stream_frame>" +
					"<preview_frame><size><width>80</width><height>60</height></size><update_interval>700</update_interval></preview_frame>" +
					"<audio_frame><duration>40</duration><codec>pcm</codec></audio_frame>" +
					"<motion_detection><service_level><level>advanced</level><level>2</level></service_level></motion_detection>" +
					"<log><url>http://127.0.0.1/log</url><client>True</client></log></settings>");

				// ClientSettings joins its two arguments into the path of the document written
				// above.
				ClientSettings s = new ClientSettings(dir.Name("settings_"), "bob.xml");

				Assert.Equal(9ul, s.LogLevel);
				Assert.True(s.DirectBroadcast);
				Assert.Equal(eTransport.udp, s.SignalingChannel);
				Assert.Equal(15100, s.SignalingPort);
				Assert.Equal(2000, s.PingFreq);
				Assert.Equal(7000, s.ServerAbsenceTimeout);
				// The seven string fields are joined so that one assertion checks them all in
				// order.
				Assert.Equal("s@x|h|r|c|g|ra|t", string.Join("|", s.SupportEmail, s.HelpUrl, s.RechargeUrl, s.CamControlUrl, s.LatestGrabber, s.LatestRemoteAccess, s.ConnTesterUrl));
				Assert.Equal(new Version(2, 1, 0, 5), s.LatestGrabberVersion);
				Assert.Equal(900, s.ConnTimeout);
				Assert.Equal(17000, s.MediaBasePort);
				Assert.Equal(new Size(640, 480), s.StreamFrameSize);
				Assert.Equal(new Size(80, 60), s.PreviewFrameSize);
				Assert.Equal(700, s.PreviewUpdateInterval);
				Assert.Equal(40, s.AudioFrameDuration);
				Assert.Equal(eFrameFormat.pcm, s.AudioFrameCodec);
				// The level element holds one name and one number; both resolve to service types,
				// advanced by name and 2 to premium.
				Assert.Equal(new object[] { UserInfo.eServiceType.advanced, UserInfo.eServiceType.premium }, s.MotionDetectionServiceLevels.ToArray());
				Assert.True(s.MotionDetectionServiceLevels.Contains(UserInfo.eServiceType.premium));
				Assert.Equal("http://127.0.0.1/log", s.LogUrl);
				Assert.True(s.WebLog);
			}
		}

		/// <summary>
		/// null writes no file, "not xml" fails to parse, and the third document parses but has a
		/// ping_freq of 1 and an unknown level name.
		/// </summary>
		[Theory]
		[InlineData(null)]
		[InlineData("not xml")]
		[InlineData("<settings><ping_freq>1</ping_freq><motion_detection><service_level><level>gold</level></service_level></motion_detection></settings>")]
		public void MissingOrBadDocumentKeepsDefaultsThatLetTheProgramRun(string document)
		{
			using (TempDir dir = new TempDir())
			{
				if (document != null)
					dir.Write("settings.xml", document);

				// With an empty login the path is the settings.xml file itself.
				ClientSettings s = new ClientSettings(dir.Name("settings.xml"), "");

				// Whatever the document says, the ping interval must stay above 1 and the absence
				// timeout must be longer than the ping interval.
				Assert.True(s.PingFreq > 1);
				Assert.True(s.ServerAbsenceTimeout > s.PingFreq);
				Assert.NotNull(s.MotionDetectionServiceLevels);
				// An unknown level name yields an empty list, not null.
				Assert.Empty(s.MotionDetectionServiceLevels);
				Assert.False(s.WebLog);
			}
		}
	}

	public class ResolverTests
	{
		/// <summary>
		/// Three servers, all on loopback, at ports 15000, 15001 and 15002.
		/// </summary>
		private const string IP_LIST = "<server><presence><ip><address>127.0.0.1</address><port>15000</port></ip></presence>" +
			"<dedicated><ip><address>127.0.0.1</address><port>15001</port></ip></dedicated>" +
			"<media><ip><address>127.0.0.1</address><port>15002</port></ip></media></server>";

		[Theory]
		[InlineData("presence", 15000)]
		[InlineData("dedicated", 15001)]
		[InlineData("media", 15002)]
		[InlineData("missing", 1234)]
		public void ServerIPResolverResolvesTheEndpointOfItsServer(string server, int port)
		{
			using (TempDir dir = new TempDir())
			{
				dir.Write("ip_list.xml", IP_LIST);
				// The missing case uses DedicatedServer with a none_ prefix that has no file
				// behind it, and expects loopback port 1234.
				string url = dir.Name(server == "missing" ? "none_" : "ip_");
				// The prefix plus "list.xml" gives the path of the ip_list.xml file written above.
				ServerIPResolver r = server == "presence" ? (ServerIPResolver)new PresenceServer(url, "list.xml")
					: server == "media" ? (ServerIPResolver)new MediaServer(url, "list.xml") : new DedicatedServer(url, "list.xml");

				// Exactly one endpoint is expected in every case.
				Assert.Single(r.IP);
				Assert.Equal(new IPEndPoint(IPAddress.Loopback, port), r.IP[0]);
			}
		}

		[Fact]
		public void CountryListResolverListsTheCountriesInOrderAndNoneForAMissingList()
		{
			using (TempDir dir = new TempDir())
			{
				string file = dir.Write("countries.xml", "<country_list><country>AT:Austria</country><country>BE:Belgium</country></country_list>");

				// Entries keep document order and their raw code:name text.
				Assert.Equal(new object[] { "AT:Austria", "BE:Belgium" }, new CountryListResolver(file).CountryList.ToArray());
				// A missing file gives an empty list.
				Assert.Empty(new CountryListResolver(dir.Name("none.xml")).CountryList);
			}
		}
	}

	public class ServicePolicyTests
	{
		private const string POLICY = "<service_list>" +
			"<yield service_type=\"1\"><simult_broad>2</simult_broad><max_bitrate>100</max_bitrate></yield>" +
			"<yield service_type=\"2\"><simult_broad>5</simult_broad><max_bitrate>150</max_bitrate></yield></service_list>";

		/// <summary>
		/// basic has no yield in the document and gets 1 broadcast at bitrate 56. Premium gives 5
		/// and 150 even with no document at all.
		/// </summary>
		[Theory]
		[InlineData(true, UserInfo.eServiceType.advanced, 2, 100)]
		[InlineData(true, UserInfo.eServiceType.premium, 5, 150)]
		[InlineData(true, UserInfo.eServiceType.basic, 1, 56)]
		[InlineData(false, UserInfo.eServiceType.basic, 1, 56)]
		[InlineData(false, UserInfo.eServiceType.premium, 5, 150)]
		public void GetYieldGivesTheYieldOfTheAskedServiceType(bool document, UserInfo.eServiceType type, int broadcasts, int bitrate)
		{
			using (TempDir dir = new TempDir())
			{
				string file = document ? dir.Write("policy.xml", POLICY) : dir.Name("none.xml");

				Yield y = new ServicePolicy(file).GetYield(type);

				Assert.Equal(broadcasts, y.SimultaneousBroadcast);
				Assert.Equal(bitrate, y.MaximumBitrate);
			}
		}

		[Fact]
		public void SaveWritesEachServiceTypeWithItsOwnYield()
		{
			using (TempDir dir = new TempDir())
			{
				string saved = dir.Name("saved.xml");
				// Save must return true, and the file it writes is read back by a new
				// ServicePolicy.
				Assert.True(new ServicePolicy(dir.Write("policy.xml", POLICY)).Save(saved));

				ServicePolicy back = new ServicePolicy(saved);
				Assert.Equal(2, back.GetYield(UserInfo.eServiceType.advanced).SimultaneousBroadcast);
				Assert.Equal(5, back.GetYield(UserInfo.eServiceType.premium).SimultaneousBroadcast);
			}
		}
	}

	public class SettingsFileTests
	{
		[Fact]
		public void PresenceServerSettingsSaveAndLoadBack()
		{
			using (TempDir dir = new TempDir())
			{
				// The file does not exist yet; Save creates it.
				PresenceServerSettings s = new PresenceServerSettings(dir.Name("ps.xml"));
				s.PresencePort = 16100;
				s.DBConnString = "db";
				s.MinGrabberVersion = new Version(2, 3);
				s.IpUpdateInterval = TimeSpan.FromSeconds(90);
				s.FreeServiceDays = 3;
				s.MediaTransport = eTransport.udp;
				s.AuthoriserUrl = "http://127.0.0.1/auth";
				s.ExternalAddress = IPAddress.Loopback;
				Assert.True(s.Save());

				PresenceServerSettings back = new PresenceServerSettings(dir.Name("ps.xml"));
				Assert.True(back.Load());
				// The expected text depends on each value's ToString: Version 2.3, a 90-second
				// TimeSpan as 00:01:30, and the loopback address in dotted form.
				Assert.Equal("16100|db|2.3|00:01:30|3|udp|http://127.0.0.1/auth|127.0.0.1",
					string.Join("|", back.PresencePort, back.DBConnString, back.MinGrabberVersion, back.IpUpdateInterval, back.FreeServiceDays, back.MediaTransport, back.AuthoriserUrl, back.ExternalAddress));
			}
		}

		[Fact]
		public void ReporterSettingsSaveAndLoadBack()
		{
			using (TempDir dir = new TempDir())
			{
				ReporterSettings s = new ReporterSettings(dir.Name("rep.xml"));
				s.SmtpHost = "127.0.0.1";
				s.Recipients = "a@x;b@x";
				s.SmtpCredentials.Login = "mailer";
				s.SmtpCredentials.Password = "secret";
				Assert.True(s.Save());

				ReporterSettings back = new ReporterSettings(dir.Name("rep.xml"));
				Assert.True(back.Load());
				Assert.Equal("127.0.0.1|a@x;b@x|mailer|secret", string.Join("|", back.SmtpHost, back.Recipients, back.SmtpCredentials.Login, back.SmtpCredentials.Password));
			}
		}
	}

	public class ActivityTrackerTests
	{
		/// <summary>
		/// The body ActivityTracker posts for ev, its worker thread on a culture with a decimal comma.
		/// </summary>
		private static string Post(ActivityEvent ev, out string method)
		{
			// Binding port 0 yields a free loopback port, which is released again so the
			// HttpListener can take it.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();

			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
			listener.Start();
			// Sets the default culture for threads created afterwards, so ActivityTracker's worker
			// would print 1.5 as 1,5 if it used the current culture.
			CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
			try
			{
				// The context is requested before logging, so the wait handle catches the first
				// request.
				IAsyncResult pending = listener.BeginGetContext(null, null);
				ActivityTracker.Log(string.Format("http://127.0.0.1:{0}/track", port), ev);

				// Waits up to 20 s for the post to arrive.
				Assert.True(pending.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(20)));
				HttpListenerContext context = listener.EndGetContext(pending);
				string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
				context.Response.Close();
				method = context.Request.HttpMethod;
				return body;
			}
			finally
			{
				// Cleanup and the culture reset run even when the wait fails, so later tests are
				// spared both the tracker and de-DE.
				ActivityTracker.Cleanup();
				CultureInfo.DefaultThreadCurrentCulture = null;
				listener.Close();
			}
		}

		[Fact]
		public void PostsTheEventToTheTrackerUrl()
		{
			string method;
			string body = Post(new LoginEvent(eOriginatorType.broadcaster, new IPEndPoint(IPAddress.Loopback, 1), "Bob"), out method);

			Assert.Equal("POST", method);
			// Fields are matched whole after splitting on &; the type goes out as its integer
			// value and the login in lower case, so Bob becomes bob.
			Assert.Contains("type=" + (int)ActivityEvent.eType.login, body.Split('&'));
			Assert.Contains("user=bob", body.Split('&'));
		}

		[Fact]
		public void PostsEachValueWholeAndItsNumbersInvariant()
		{
			string method;
			string body = Post(new TransactionCommittedEvent(eOriginatorType.broadcaster, null, "a&b=c+d%", UserInfo.eServiceType.premium, 30, 1.5), out method);
			// The user value holds &, =, + and %, so it only splits and decodes back intact if
			// each value was URL-encoded.
			Dictionary<string, string> fields = body.Split('&').Select(f => f.Split('=')).ToDictionary(f => f[0], f => WebUtility.UrlDecode(f[1]));

			Assert.Equal("a&b=c+d%", fields["user"]);
			// The fee must read 1.5, not 1,5, despite the worker's culture.
			Assert.Equal("1.5", fields["fee"]);
		}
	}

	public class AuthenticatorTests
	{
		[Theory]
		[InlineData("bob", "pw", true)]
		[InlineData("bob", "wrong", false)]
		[InlineData("eve", "pw", false)]
		public void OnlyTheRightChallengeResponseAuthenticates(string login, string password, bool expected)
		{
			// Only one user is known.
			Hashtable users = new Hashtable();
			users["bob"] = new User("bob", "pw");
			Authenticator auth = new Authenticator(users);
			byte[] challenge = { 1, 2, 3, 4, 5, 6, 7, 8 };

			// SetChallenge succeeds only for a known login.
			Assert.Equal(login == "bob", auth.SetChallenge(login, challenge));
			// The response is derived from the password and the challenge; only the known user's
			// right password authenticates.
			Assert.Equal(expected, auth.Authenticate(login, Authenticator.CreateChallengeResponse(password, challenge)));
		}

		[Fact]
		public void AResponseWithTheChallengedUsersPasswordDoesNotAuthenticateAnotherLogin()
		{
			Hashtable users = new Hashtable();
			users["bob"] = new User("bob", "pw");
			users["ann"] = new User("ann", "ann1");
			Authenticator auth = new Authenticator(users);
			byte[] challenge = { 1, 2, 3, 4, 5, 6, 7, 8 };

			Assert.True(auth.SetChallenge("bob", challenge));
			// A response made with the challenged user's password fails for another login that was
			// never challenged.
			Assert.False(auth.Authenticate("ann", Authenticator.CreateChallengeResponse("pw", challenge)));
		}
	}

	public class UserInfoTests
	{
		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void ModifiedFollowsTheSettingsSetOrTakenByUpdate(bool update)
		{
			UserInfo u = new UserInfo();
			UserInfo other = new UserInfo();
			UserSettings old = u.Settings;
			if (update)
				u.Update(other);
			else
				u.Settings = other.Settings;
			// Modified is subscribed after the swap: a change to the settings object now held
			// raises it once, and a change to the replaced object raises nothing.
			int raised = 0;
			u.Modified += (sender, e) => raised++;

			other.Settings.ShowForeignCams = false;
			Assert.Equal(1, raised);
			old.ShowForeignCams = false;
			Assert.Equal(1, raised);
		}
	}

	public class RoundTripTests
	{
		/// <summary>
		/// The XML one object's ToXmlNode writes under a scratch root.
		/// </summary>
		private static string Xml(Func<XmlDocument, XmlNode, bool> write)
		{
			// A throwaway root, so each writer appends exactly one child.
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<r/>");
			Assert.True(write(doc, doc.DocumentElement));
			// FirstChild is the node the writer appended.
			return doc.DocumentElement.FirstChild.OuterXml;
		}

		/// <summary>
		/// Reads back what o serializes at an offset; the same bytes less the last are refused.
		/// </summary>
		private static object Binary(IBinSerializable o, Func<IBinSerializable> make, eSerializationVersion version)
		{
			// The data is placed after three zero bytes, so DeSerialize must start at its index.
			// For example, 20 bytes give a 23-byte buffer; the buffer less its last byte must
			// return -1, and the full one must return 23, just past the data.
			byte[] data = o.Serialize(version);
			byte[] framed = new byte[data.Length + 3];
			Array.Copy(data, 0, framed, 3, data.Length);
			Assert.Equal(-1, make().DeSerialize(version, framed.Take(framed.Length - 1).ToArray(), 3));
			IBinSerializable into = make();
			Assert.Equal(framed.Length, into.DeSerialize(version, framed, 3));
			return into;
		}

		/// <summary>
		/// Times are compared as Unix milliseconds rather than as DateTime values.
		/// </summary>
		private static long Ms(DateTime t) { return Util.DateTimeToUnixMilliseconds(t); }

		private static string Motion(MotionSettings m)
		{
			return m + "|" + m.ActivateCaptureOnMotionDetection + "|" + m.CaptureLength;
		}

		private static string StatusV1(GrabberStatus g)
		{
			// The v1 description stops at Transport. V2 adds the permission flags and the
			// capture-on-motion fields, and the XML description adds the rest, so each format is
			// checked against what it is expected to carry.
			return string.Join("|", g.IP, g.Guid, Ms(g.LastUpdateTime), g.SerializedMotionSettings, g.State, g.Mode, g.Capture, g.Public, g.Owner, g.Alias, g.PublishingPoint, g.Transport);
		}

		private static string StatusV2(GrabberStatus g)
		{
			return StatusV1(g) + string.Join("|", "", g.AudioOn, g.AllowPublicityModification, g.AllowCaptureActivation, g.AllowStreamQualityAdjustment,
				g.AllowAudioActivation, g.AllowMotionDetectionActivation, g.MotionSettings.ActivateCaptureOnMotionDetection, g.MotionSettings.CaptureLength);
		}

		private static string StatusXml(GrabberStatus g)
		{
			return StatusV2(g) + string.Join("|", "", g.ID, g.Host, g.Grabber, g.On, g.Off, g.AlwaysOn, g.ErrorDescription, g.AudioDevice, Motion(g.MotionSettings),
				g.Preview == null ? "" : g.Preview.Size.ToString());
		}

		private static GrabberStatus Status()
		{
			GrabberStatus g = new GrabberStatus(7, "owner@x", new IPEndPoint(IPAddress.Parse("10.1.2.3"), 40000), "host", "alias", "cam0",
				eTransport.udp, "pp", "08:00", "18:00", false, eGrabberState.running, eGrabberMode.mobile, Guid.NewGuid(), true, true,
				"none", new Bitmap(4, 3), false, "mic");
			g.MotionSettings = new MotionSettings(true, 70, 12, true, 30);
			g.AllowPublicityModification = true;
			g.AllowCaptureActivation = false;
			g.AllowStreamQualityAdjustment = true;
			g.AllowAudioActivation = false;
			g.AllowMotionDetectionActivation = false;
			// Milliseconds of 10 require the round trip to keep sub-second time.
			g.LastUpdateTime = new DateTime(2020, 5, 6, 7, 8, 9, 10);
			return g;
		}

		private static UserInfo User()
		{
			UserInfo u = new UserInfo("Bob", "pw", UserInfo.eLevel.lSystemAdmin, UserInfo.eAccessType.pub, UserInfo.eServiceType.premium,
				Guid.NewGuid(), "imei1", new DateTime(2021, 1, 2), TimeSpan.FromDays(30), "Bo", "B", "b@x", UserInfo.eGender.gMale, "AT");
			u.RegistrationDate = new DateTime(2020, 1, 2, 3, 4, 5);
			u.AccountStatus = eUserAccountStatus.sAboutToExpire;
			u.Phone = "123";
			u.Online = true;
			u.SessionCount = 42;
			u.Settings = new UserSettings(false, true, false, 9);
			return u;
		}

		private static string Describe(UserInfo u)
		{
			return string.Join("|", u.Login, u.Password, u.Level, u.AccessType, u.ServiceType, u.Guid, u.IMEI, Ms(u.RegistrationDate), Ms(u.ActivationDate),
				u.ServicePeriod, u.AccountStatus, u.FirstName, u.LastName, u.Email, u.Gender, u.Country, u.Phone, u.Online, u.SessionCount, u.Settings);
		}

		private static SystemInfo Info()
		{
			SystemInfo s = new SystemInfo(new Version(3, 4));
			s.InQueueSize = 1; s.InQueueProcRate = 2; s.OutQueueSize = 3; s.OutQueueProcRate = 4;
			s.TotalClientHandlerCount = 5; s.ActiveClientHandlerCount = 6; s.UploadRate = 7; s.DownloadRate = 8; s.UserCount = 9;
			s.ClientCount = 10; s.TcpServerThreads = 11; s.OnlineUsersCount = 12; s.TotalCamsCount = 13; s.OnlineCamsCount = 14;
			s.PublicCamsCount = 15; s.CapturingCamsCount = 16; s.StartTime = new DateTime(2020, 2, 3);
			s.SetClientsCount(eOriginatorType.broadcaster, 17);
			s.SetClientsCount(eOriginatorType.mobile, 18);
			return s;
		}

		private static string Describe(SystemInfo s)
		{
			return string.Join("|", s.InQueueSize, s.InQueueProcRate, s.OutQueueSize, s.OutQueueProcRate, s.TotalClientHandlerCount, s.ActiveClientHandlerCount,
				s.UploadRate, s.DownloadRate, s.UserCount, s.ClientCount, s.TcpServerThreads, Ms(s.StartTime), s.Version, s.OnlineUsersCount,
				s.TotalCamsCount, s.OnlineCamsCount, s.PublicCamsCount, s.CapturingCamsCount,
				s.GetClientsCount(eOriginatorType.broadcaster), s.GetClientsCount(eOriginatorType.mobile), s.GetClientsCount(eOriginatorType.web));
		}

		private static string Describe(ClientInfo c)
		{
			return string.Join("|", c.IP, c.Type, c.User, c.Authenticated, c.Version, Ms(c.ConnectedAt), Ms(c.LastSeen), c.Tag, c.Country, c.SentBytes, c.ReceivedBytes);
		}

		private static string Describe(Alert a)
		{
			return a + "|" + Util.ByteArray2HexString(a.Icon) + "|" + string.Join(",", (string[])a.Recipients.ToArray(typeof(string)));
		}

		private static string Describe(FrameStreamQuality q)
		{
			return q.FrameRate + "|" + q.ImagePercentage + "|" + q.Cam;
		}

		/// <summary>
		/// Each case is a name plus a deferred run, so its objects are built only when the theory
		/// runs. run returns the description before and after the round trip.
		/// </summary>
		private static object[] Case<T>(string name, Func<T> make, Func<T, object> roundTrip, Func<T, string> describe)
		{
			return new object[] { name, (Func<string[]>)(() => { T o = make(); return new[] { describe(o), describe((T)roundTrip(o)) }; }) };
		}

		public static IEnumerable<object[]> Cases()
		{
			yield return Case("UserInfo xml", User, u => new UserInfo(Xml(u.ToXmlNode)), Describe);
			// The XML form is written with the flag false and with it true, named base64 and hex;
			// both are described in full.
			yield return Case("GrabberStatus xml base64", Status, g => new GrabberStatus(Xml((d, p) => g.ToXmlNode(d, p, false))), StatusXml);
			yield return Case("GrabberStatus xml hex", Status, g => new GrabberStatus(Xml((d, p) => g.ToXmlNode(d, p, true))), StatusXml);
			yield return Case("GrabberStatus v1", Status, g => Binary(g, () => new GrabberStatus(), eSerializationVersion.v1), StatusV1);
			yield return Case("GrabberStatus v2", Status, g => Binary(g, () => new GrabberStatus(), eSerializationVersion.v2), StatusV2);
			// Turning on AllowMotionDetectionActivation checks that flag on its own in v2.
			yield return Case("GrabberStatus v2 motion detection allowed", () => { GrabberStatus g = Status(); g.AllowMotionDetectionActivation = true; return g; },
				g => Binary(g, () => new GrabberStatus(), eSerializationVersion.v2), StatusV2);
			yield return Case("MotionSettings xml", () => new MotionSettings(true, 33, 4, false, 17), m => new MotionSettings(Xml(m.ToXmlNode)), Motion);
			// The flags are the opposite of the XML case, so both values of each are
			// round-tripped.
			yield return Case("MotionSettings binary", () => new MotionSettings(false, 33, 4, true, 17), m => Binary(m, () => new MotionSettings(), eSerializationVersion.v1), Motion);
			yield return Case("UserSettings xml", () => new UserSettings(false, true, false, 8), s => new UserSettings(Xml(s.ToXmlNode)), s => s.ToString());
			yield return Case("UserSettings binary", () => new UserSettings(true, false, true, 300), s => Binary(s, () => new UserSettings(), eSerializationVersion.v1), s => s.ToString());
			yield return Case("FrameStreamQuality xml", () => new FrameStreamQuality(25, 60, Guid.NewGuid()), q => new FrameStreamQuality(Xml(q.ToXmlNode)), Describe);
			yield return Case("FrameStreamQuality binary", () => new FrameStreamQuality(25, 60, Guid.NewGuid()), q => Binary(q, () => new FrameStreamQuality(), eSerializationVersion.v2), Describe);
			yield return Case("CaptureInfo binary", () => new CaptureInfo("cam0_2020.cap", new DateTime(2020, 3, 4, 5, 6, 7), 61000, 610, 123456789L),
				c => Binary(c, () => new CaptureInfo(), eSerializationVersion.v1), c => string.Join("|", c.Name, Ms(c.StartTime), c.Length, c.FramesCount, c.Size));
			yield return Case("SystemInfo xml", Info, s => new SystemInfo(Xml(s.ToXmlNode)), Describe);
			yield return Case("Alert xml", () => new Alert(ActivityEvent.eType.motion_detected, new ArrayList { "a@x", "b@x" }, "subj", "msg", new byte[] { 0xAB, 1 }, 500, "cmd", "http://127.0.0.1/"),
				a => new Alert(Xml(a.ToXmlNode)), Describe);
			yield return Case("ClientInfo xml", () => new ClientInfo(new IPEndPoint(IPAddress.Loopback, 5000), eOriginatorType.mobile, new DateTime(2020, 1, 1), "Ann") { Authenticated = true, Version = new Version(1, 2, 3), Tag = "t", Country = "AT:Austria", SentBytes = 5, ReceivedBytes = 6 },
				c => new ClientInfo(Xml(c.ToXmlNode)), Describe);
			yield return Case("LocalStationParameters xml", () => new LocalStationParameters("bob", "host", "127.0.0.1"), p => new LocalStationParameters(Xml(p.ToXmlNode)), p => p.ToString());
		}

		[Theory]
		[MemberData(nameof(Cases))]
		public void ReadsBackWhatItWrites(string name, Func<string[]> run)
		{
			string[] result = run();
			// Plain string equality, with both descriptions in the failure message.
			Assert.True(result[0] == result[1], name + ": " + result[0] + " != " + result[1]);
		}

		[Fact]
		public void SystemInfoWritesEachQueueFigureUnderItsOwnName()
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(Xml(Info().ToXmlNode));
			// Each of the four names must appear exactly once with its own value, 1 to 4; a
			// missing or repeated node shows as "?".
			string[] names = { FenviVo.Common.Xml.NODE_IN_QUEUE_SIZE, FenviVo.Common.Xml.NODE_IN_QUEUE_PROC_RATE, FenviVo.Common.Xml.NODE_OUT_QUEUE_SIZE, FenviVo.Common.Xml.NODE_OUT_QUEUE_PROC_RATE };

			Assert.Equal("1|2|3|4", string.Join("|", names.Select(n => doc.DocumentElement.SelectNodes(n).Count == 1 ? doc.DocumentElement.SelectSingleNode(n).InnerText : "?")));
		}

		[Fact]
		public void PermissionResponseReadsTheCamAndActionOfARequest()
		{
			PermissionRequest req = new PermissionRequest("bob", Guid.NewGuid(), PermissionRequest.eAction.stream_quality_adjustment, new FrameStreamQuality(10, 50, Guid.Empty));
			// The response is made from the request's own XML by renaming the element and
			// appending success, level and description, so cam and action must be read in the
			// request's form.
			string xml = Xml(req.ToXmlNode).Replace("permission-request>", "permission-response>")
				.Replace("</permission-response>", "<success>True</success><level>full</level><description>ok</description></permission-response>");

			PermissionResponse resp = new PermissionResponse(xml);

			Assert.Equal(string.Join("|", req.Cam, req.Action, true, PermissionResponse.eLevel.full, "ok"),
				string.Join("|", resp.Cam, resp.Action, resp.Success, resp.Level, resp.Description));
		}
	}

	public class ImageTests
	{
		/// <summary>
		/// The longer side becomes maxDim and the other side scales by the same factor, with the
		/// fraction dropped. 400x600 gives 400 × 100/600 = 66.7, so 66; 300x50 gives 16.7, so 16;
		/// 60x40 already fits within 100 and stays as it is.
		/// </summary>
		[Theory]
		[InlineData(400, 600, 100, 66, 100)]
		[InlineData(800, 400, 100, 100, 50)]
		[InlineData(300, 50, 100, 100, 16)]
		[InlineData(50, 300, 100, 16, 100)]
		[InlineData(60, 40, 100, 60, 40)]
		public void ImageScalerFitsTheLongerSideIntoMaxDim(int width, int height, int maxDim, int expectedWidth, int expectedHeight)
		{
			using (Bitmap img = new Bitmap(width, height))
			using (Image scaled = ImageScaler.ScaleImage(img, maxDim))
				Assert.Equal(new Size(expectedWidth, expectedHeight), scaled.Size);
		}

		[Fact]
		public void ScaleGivesTheAskedSize()
		{
			// The size is taken as given even though it does not keep the 4:3 aspect ratio.
			using (Bitmap img = new Bitmap(320, 240))
			using (Image scaled = img.Scale(100, 90))
				Assert.Equal(new Size(100, 90), scaled.Size);
		}
	}

	public class ControlPaintTests
	{
		[Fact]
		public void RendererPaintsTheImageCentredOnBlackAlsoAfterAResize()
		{
			using (Renderer r = new Renderer())
			using (Bitmap red = new Bitmap(10, 10))
			using (Bitmap target = new Bitmap(80, 80))
			{
				using (Graphics g = Graphics.FromImage(red))
					g.Clear(Color.Red);
				// At both sizes a corner must be black and the centre red, so the image is centred
				// on black and not stretched over the whole control.
				r.Size = new Size(40, 40);
				r.SetImage(red);
				r.DrawToBitmap(target, new Rectangle(0, 0, 40, 40));

				Assert.Equal(Color.Black.ToArgb(), target.GetPixel(2, 2).ToArgb());
				Assert.Equal(Color.Red.ToArgb(), target.GetPixel(20, 20).ToArgb());

				r.Size = new Size(80, 80);
				r.DrawToBitmap(target, new Rectangle(0, 0, 80, 80));

				Assert.Equal(Color.Black.ToArgb(), target.GetPixel(70, 70).ToArgb());
				Assert.Equal(Color.Red.ToArgb(), target.GetPixel(40, 40).ToArgb());
			}
		}

		[Fact]
		public void GradientButtonPaintsItsBackgroundColour()
		{
			using (GradientButton b = new GradientButton("OK", Color.Blue))
			using (Bitmap target = new Bitmap(80, 26))
			{
				b.Size = new Size(80, 26);
				b.DrawToBitmap(target, new Rectangle(0, 0, 80, 26));

				// A pixel just inside the edge must be pure Blue.
				Assert.Equal(Color.Blue.ToArgb(), target.GetPixel(1, 1).ToArgb());
			}
		}
	}
}

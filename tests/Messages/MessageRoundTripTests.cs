/*
 * Round-trip tests for the wire messages. Each test method builds Case entries and hands them to
 * Run. A Case pairs a message made through its sending constructor with the header id it must
 * carry and a lambda that rebuilds it from bytes. Run serializes each message and checks the id
 * and originator type read back by the NetMessage header helpers. It then reads the message back
 * and compares it with Same, which walks public properties by reflection at the top level only.
 * Finally it checks that the reread message serializes to the same bytes, and that a cut or
 * non-XML body reads as invalid. The fixtures Ep, G, Motion and Status are shared, so many
 * messages carry identical nested values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Reflection;
using System.Text;
using FenviVo.Common;
using FenviVo.Generic;
using FenviVo.Net;
using Xunit;

namespace FenviVo.Tests.Messages
{
	/// <summary>
	/// Every message with a sending constructor is serialized and read back through its byte[]
	/// constructor: the read message has the same properties (objects of other parts it carries
	/// are checked by serializing the read message again to the same bytes); its header carries
	/// the NetMessage id; and the body cut off (or, for an XML body, replaced by bytes that are
	/// not XML) leaves the message invalid.
	/// </summary>
	public class MessageRoundTripTests
	{
		/// <summary>
		/// One check for Run: the id the header must carry, the message to serialize, the reader
		/// that rebuilds it, and the serialization version used for both Serialize calls.
		/// </summary>
		class Case
		{
			public ushort Id;
			public NetMessage Sent;
			/// <summary>
			/// Run also calls this on the bare three-byte header and on a body that cannot parse,
			/// and reads IsValid on the result, so it has to return an object for such input rather
			/// than throw.
			/// </summary>
			public Func<byte[], NetMessage> Read;
			/// <summary>
			/// Set to v1 through the default of C; in this class only the MobileGrabberStatusResp
			/// case passes v2.
			/// </summary>
			public eSerializationVersion Version;
		}

		/// <summary>
		/// Keeps each case on one line; the version parameter defaults so most cases can omit it.
		/// </summary>
		static Case C(ushort id, NetMessage sent, Func<byte[], NetMessage> read, eSerializationVersion version = eSerializationVersion.v1)
		{
			return new Case { Id = id, Sent = sent, Read = read, Version = version };
		}

		// Messages whose first-commit reader counts any body as valid (a list that failed to
		// parse reads as empty).
		static readonly Type[] LenientXml = { typeof(GrabberStatusResp), typeof(PublicActiveCamListResp), typeof(ClientListResp), typeof(PurgeClientsReq), typeof(PurgeUsersReq) };

		/// <summary>
		/// Used only as message data; no socket is opened anywhere in this class.
		/// </summary>
		static readonly IPEndPoint Ep = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 40123);
		/// <summary>
		/// A fixed Guid keeps the serialized bytes the same on every run, so a failure repeats the
		/// same way.
		/// </summary>
		static readonly Guid G = new Guid("0f8fad5b-d9cb-469f-a165-70867728950e");

		/// <summary>
		/// Returns a new object on each call. As a nested value it is not walked by Same, because
		/// Same recurses into properties only at depth 0, so it is checked through the second
		/// serialization in Run.
		/// </summary>
		static MotionSettings Motion()
		{
			return new MotionSettings(true, 40, 3, true, 7);
		}

		/// <summary>
		/// Every argument except the alias is the same, so list messages carry items that differ
		/// only by alias. An empty string and a null argument are included, so the round trip also
		/// covers empty and missing values.
		/// </summary>
		static GrabberStatus Status(string alias)
		{
			return new GrabberStatus(2, Ep, "host1", alias, "cam device", eTransport.udp, "pp1", "08:00", "18:00", false,
				eGrabberState.running, eGrabberMode.mobile, G, true, false, "", null, true, "mic", Motion());
		}

		/// <summary>
		/// Cases are checked in order and the first failing assertion throws, ending the run; each
		/// failure text begins with the message type name so the failing case can be found.
		/// </summary>
		static void Run(params Case[] cases)
		{
			foreach (Case c in cases)
			{
				string name = c.Sent.GetType().Name;
				// The checks below take the first three bytes as the header and byte 3 as the
				// first byte of the body.
				byte[] bytes = c.Sent.Serialize(c.Version);

				// Assert.True with a built text is used instead of Assert.Equal so the failure
				// names the message type; ExtractID is called a second time only to build that
				// text.
				Assert.True(c.Id == NetMessage.ExtractID(bytes), name + ": id " + NetMessage.ExtractID(bytes) + ", expected " + c.Id);
				// The originator type passed to the sending constructor must be recorded in the
				// header and come back unchanged.
				Assert.Equal(c.Sent.OriginatorType, NetMessage.ExtractClientType(bytes));

				NetMessage read = c.Read(bytes);
				Assert.True(read.IsValid, name + " read back invalid");
				// Assert.IsType requires the exact type, so a reader that returns a base class or
				// subclass fails here.
				Assert.IsType(c.Sent.GetType(), read);
				// Depth 0 lets Same walk the message's public properties; anything nested below
				// them is compared only if it is a plain value, a time, a byte array, an image or
				// a list.
				Same(c.Sent, read, name, 0);
				// A preview image is encoded again as JPEG, so its bytes need not match.
				if (!(c.Sent is MotionDetectionNotification))
					Assert.True(Util.CompareByteArrays(bytes, read.Serialize(c.Version)), name + " serializes again to other bytes");

				// A message of three bytes or fewer has no body, so only the header checks above
				// apply to it.
				if (bytes.Length > 3)
				{
					byte[] header = new byte[3];
					Util.CopyArray(bytes, 0, header, 0, 3);
					// Only the header is fed to the reader; a reader that marks a message valid
					// without checking for its body fails here.
					Assert.False(c.Read(header).IsValid, name + " valid without its body");

					// A body that begins with '<' is taken as XML, and only those bodies get the
					// unparsable-body check below.
					if (bytes[3] == '<' && Array.IndexOf(LenientXml, c.Sent.GetType()) < 0)
					{
						// The copy has the real length and header, with the body left as zero
						// bytes, so only the body content differs from the real message.
						byte[] foreign = new byte[bytes.Length];
						Util.CopyArray(bytes, 0, foreign, 0, 3);
						Assert.False(c.Read(foreign).IsValid, name + " valid with a body that is not XML");
					}
				}
			}
		}

		/// <summary>
		/// Compares two values: plain values by Equals, times to the millisecond, images by size,
		/// lists item by item, the message by its public properties; other objects are left to
		/// the byte comparison.
		/// </summary>
		static void Same(object a, object b, string path, int depth)
		{
			// Two nulls pass, while a null and a value fail; a null property also ends the
			// recursion here.
			if (a == null || b == null)
			{
				Assert.True(a == b, path + ": " + a + " != " + b);
				return;
			}
			Type t = a.GetType();
			// Each of these types compares by content through Equals, so a reread copy equals the
			// sent value.
			if (t.IsPrimitive || t.IsEnum || a is string || a is Guid || a is Version || a is IPEndPoint || a is TimeSpan)
			{
				Assert.True(a.Equals(b), path + ": " + a + " != " + b);
			}
			else if (a is DateTime)
			{
				// Both times are converted to UTC and cut to whole milliseconds, so a local and a
				// UTC value for the same instant match and ticks below a millisecond are ignored.
				// Example: 10,001 and 10,009 ticks both divide to 1 ms.
				Assert.True(((DateTime)a).ToUniversalTime().Ticks / TimeSpan.TicksPerMillisecond == ((DateTime)b).ToUniversalTime().Ticks / TimeSpan.TicksPerMillisecond, path + ": " + a + " != " + b);
			}
			else if (a is byte[])
			{
				// Checked before the IEnumerable branch because a byte[] is also IEnumerable; this
				// gives one comparison and one failure text instead of one per byte.
				Assert.True(Util.CompareByteArrays((byte[])a, (byte[])b), path + " differs");
			}
			else if (a is Image)
			{
				// Only the size is compared; pixel content is not compared.
				Assert.Equal(((Image)a).Size, ((Image)b).Size);
			}
			else if (a is IEnumerable)
			{
				// Strings never reach this branch, although string is IEnumerable, because the
				// first branch takes them. Both sequences are copied into lists so counts and
				// positions can be compared.
				List<object> la = new List<object>(), lb = new List<object>();
				foreach (object o in (IEnumerable)a) la.Add(o);
				foreach (object o in (IEnumerable)b) lb.Add(o);
				Assert.True(la.Count == lb.Count, path + ": " + la.Count + " items, read " + lb.Count);
				// Items are matched by index, so order matters. Items get depth + 1, so an object
				// item is not walked by properties and is left to the byte comparison, while
				// plain-value items are still compared.
				for (int i = 0; i < la.Count; i++)
					Same(la[i], lb[i], path + "[" + i + "]", depth + 1);
			}
			else if (depth == 0)
			{
				// Only the top-level message is walked, and every public instance property is
				// read, including computed ones. At deeper levels an object of any other type
				// passes this method unchecked.
				foreach (PropertyInfo p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
					Same(p.GetValue(a), p.GetValue(b), path + "." + p.Name, depth + 1);
			}
		}

		/// <summary>
		/// Most cases use broadcaster as the originator, and the activation-allowed response uses
		/// presence_server, so Run checks more than one originator value in the header.
		/// RegistrationResp appears with and without its text argument, so both forms round-trip.
		/// </summary>
		[Fact]
		public void GrabberAndPresenceMessagesRoundTrip()
		{
			eOriginatorType o = eOriginatorType.broadcaster;
			// The TunnelTransporter case carries a whole serialized Ping as its payload. The
			// MotionDetectionNotification case carries a blank 8 by 6 bitmap, which Same compares
			// by size only and which Run leaves out of the second byte comparison.
			Run(
				C(NetMessage.ID_PING, new Ping(o, "user1", new Version(2, 5)), m => new Ping(m)),
				C(NetMessage.ID_PING_REPLY, new PingReply(o, 123456789L, eUserAccountStatus.sAboutToExpire, true, UserInfo.eServiceType.premium, eVersionUpdateStatus.vNewerAvailable, eTransport.tcp, UserInfo.eLevel.lClientAdmin), m => new PingReply(m)),
				C(NetMessage.ID_REGISTRATION_REQ, new RegistrationReq(o, new UserInfo("user1", "secret", G)), m => new RegistrationReq(m)),
				C(NetMessage.ID_REGISTRATION_RESP, new RegistrationResp(o, eUserAccountStatus.sDisabled, "taken"), m => new RegistrationResp(m)),
				C(NetMessage.ID_REGISTRATION_RESP, new RegistrationResp(o, eUserAccountStatus.sValid), m => new RegistrationResp(m)),
				C(NetMessage.ID_GRABBER_STATUS_RESP, new GrabberStatusResp(o, "user1", new ArrayList { Status("cam1"), Status("cam2") }, "viewer"), m => new GrabberStatusResp(m)),
				C(NetMessage.ID_END_OF_SESSION_REPORT, new EndOfSessionReport(o), m => new EndOfSessionReport(m)),
				C(NetMessage.ID_GRABBER_ACTIVATION_REPORT, new GrabberActivationReport(o, "cam1", eActivationType.remote, eMode.on, 1, "pp1", true, eGrabberMode.mobile), m => new GrabberActivationReport(m)),
				C(NetMessage.ID_GRABBER_ACTIVATION_ALLOWED_REQ, new GrabberActivationAllowedReq(o, 1, G, eActivationType.local, eGrabberMode.file), m => new GrabberActivationAllowedReq(m)),
				C(NetMessage.ID_GRABBER_ACTIVATION_ALLOWED_RESP, new GrabberActivationAllowedResp(eOriginatorType.presence_server, G, true), m => new GrabberActivationAllowedResp(m)),
				C(NetMessage.ID_CLIENT_IP_REPORT, new ClientIpReport(o, Ep, "agent/1.0"), m => new ClientIpReport(m)),
				C(NetMessage.ID_LOCAL_STATION_PARAMETERS_REPORT, new LocalStationsParametersReport(o, new LocalStationParameters("user1", "host1", "10.0.0.2")), m => new LocalStationsParametersReport(m)),
				C(NetMessage.ID_LOCAL_STATION_PARAMETERS_REPORT_ACK, new LocalStationsParametersReportAck(o), m => new LocalStationsParametersReportAck(m)),
				C(NetMessage.ID_LOCAL_STATION_PARAMETERS_REQ, new LocalStationsParametersReq(o), m => new LocalStationsParametersReq(m)),
				C(NetMessage.ID_LOCAL_STATION_PARAMETERS_REQ_2, new LocalStationsParametersReq2(o), m => new LocalStationsParametersReq2(m)),
				C(NetMessage.ID_LOCAL_STATION_PARAMETERS_RESP, new LocalStationsParametersResp(o, new LocalStationParameters("user1", "host1", "10.0.0.2")), m => new LocalStationsParametersResp(m)),
				C(NetMessage.ID_LOCAL_STATION_PARAMETERS_RESP_2, new LocalStationsParametersResp2(o, new ArrayList { new LocalStationParameters("u1", "h1", "10.0.0.2"), new LocalStationParameters("u2", "h2", "10.0.0.3") }), m => new LocalStationsParametersResp2(m)),
				C(NetMessage.ID_PUBLIC_ACTIVE_CAM_LIST_REQ, new PublicActiveCamListReq(o, "user1", eGrabberMode.mobile, Ep), m => new PublicActiveCamListReq(m)),
				C(NetMessage.ID_PUBLIC_ACTIVE_CAM_LIST_RESP, new PublicActiveCamListResp(o, "server", new ArrayList { Status("cam1") }, "user1"), m => new PublicActiveCamListResp(m)),
				C(NetMessage.ID_PUBLISH_CAM_REQ, new PublishCamReq(o, Ep, "cam1", "user1", true), m => new PublishCamReq(m)),
				C(NetMessage.ID_PUBLISH_CAM_RESP, new PublishCamResp(o, "cam1", true), m => new PublishCamResp(m)),
				C(NetMessage.ID_SET_GRABBER_PARAM_REQ, new SetGrabberParamReq(o, Ep, "cam1", true, true, true, eGrabberMode.mobile), m => new SetGrabberParamReq(m)),
				C(NetMessage.ID_SET_MOTION_SETTINGS_REQ, new SetMotionSettingsReq(o, Ep, "cam1", Motion()), m => new SetMotionSettingsReq(m)),
				C(NetMessage.ID_SET_MOTION_SETTINGS_RESP, new SetMotionSettingsResp(o, "cam1", Motion(), "busy"), m => new SetMotionSettingsResp(m)),
				C(NetMessage.ID_TUNNEL_TRANSPORTER, new TunnelTransporter(o, Ep, new Ping(o, "u", new Version(1, 0)).Serialize(eSerializationVersion.v1)), m => new TunnelTransporter(m)),
				C(NetMessage.ID_MOTION_DETECTION_NOTIFICATION, new MotionDetectionNotification(o, G, new Bitmap(8, 6)), m => new MotionDetectionNotification(m)),
				C(NetMessage.ID_MOTION_DETECTION_NOTIFICATION_2, new MotionDetectionNotification2(o, G, new byte[] { 1, 2, 250 }, new ArrayList { "a@b.c", "d@e.f" }), m => new MotionDetectionNotification2(m)),
				C(NetMessage.ID_ALERT, new FenviVo.Net.Alert(o, new FenviVo.Common.Alert(ActivityEvent.eType.cam_started, new ArrayList { "a@b.c" }, "subject", "text", new byte[] { 3, 4 }, 5, "cmd", "http://127.0.0.1/x")), m => new FenviVo.Net.Alert(m)));
		}

		/// <summary>
		/// Mobile messages with mobile as the originator. MobileAuthenticationResp and
		/// MobileGrabberActivationReq each appear with and without their optional arguments, so
		/// both forms round-trip.
		/// </summary>
		[Fact]
		public void MobileMessagesRoundTrip()
		{
			eOriginatorType o = eOriginatorType.mobile;
			// One status object is shared by two messages; the second status in the list differs
			// only by alias.
			GrabberStatus gs = Status("cam1");
			// The MobileGrabberStatusResp case is serialized with v2, the only case here that does
			// not use the default version. The CaptureInfo inside a list sits below depth 1, so
			// its fields, including its time, are checked only through the byte comparison.
			Run(
				C(NetMessage.ID_MOBILE_AUTHENTICATION_REQ, new MobileAuthenticationReq(o, "user1", "secret", "35693"), m => new MobileAuthenticationReq(m)),
				C(NetMessage.ID_MOBILE_AUTHENTICATION_RESP, new MobileAuthenticationResp(o, eAuthenticationResult.rInvalidPassword, "wrong"), m => new MobileAuthenticationResp(m)),
				C(NetMessage.ID_MOBILE_AUTHENTICATION_RESP, new MobileAuthenticationResp(o, eAuthenticationResult.rOk), m => new MobileAuthenticationResp(m)),
				C(NetMessage.ID_MOBILE_GRABBER_STATUS_CHANGED_NOTIF, new MobileGrabberStatusChangedNotif(o, gs, true), m => new MobileGrabberStatusChangedNotif(m)),
				C(NetMessage.ID_MOBILE_GRABBER_ACTIVATION_REQ, new MobileGrabberActivationReq(o, Ep, G, true, true), m => new MobileGrabberActivationReq(m)),
				C(NetMessage.ID_MOBILE_GRABBER_ACTIVATION_REQ, new MobileGrabberActivationReq(o, Ep, G), m => new MobileGrabberActivationReq(m)),
				C(NetMessage.ID_MOBILE_GRABBER_ACTIVATION_RESP, new MobileGrabberActivationResp(o, G, eGrabberState.error, "no camera"), m => new MobileGrabberActivationResp(m)),
				C(NetMessage.ID_MOBILE_EXTERNAL_IP_REQ, new MobileExternalIPReq(o), m => new MobileExternalIPReq(m)),
				C(NetMessage.ID_MOBILE_EXTERNAL_IP_RESP, new MobileExternalIPResp(o, Ep), m => new MobileExternalIPResp(m)),
				C(NetMessage.ID_MOBILE_MEDIA_FRAME, new MobileMediaFrame(o, 987654321L, 2, 3, eFrameFormat.png, new byte[] { 9, 8, 7, 6, 5 }, 1, 3), m => new MobileMediaFrame(m)),
				C(NetMessage.ID_MOBILE_SET_MEDIA_STREAM_QUALITY_REQ, new MobileSetMediaStreamQualityReq(o, new FrameStreamQuality(12, 60, G), Ep), m => new MobileSetMediaStreamQualityReq(m)),
				C(NetMessage.ID_MOBILE_SET_MEDIA_STREAM_QUALITY_RESP, new MobileSetMediaStreamQualityResp(o, new FrameStreamQuality(12, 60, G), "too fast"), m => new MobileSetMediaStreamQualityResp(m)),
				C(NetMessage.ID_MOBILE_GRABBER_STATUS_REQ, new MobileGrabberStatusReq(o, Ep), m => new MobileGrabberStatusReq(m)),
				C(NetMessage.ID_MOBILE_GRABBER_STATUS_RESP, new MobileGrabberStatusResp(o, new ArrayList { gs, Status("cam2") }), m => new MobileGrabberStatusResp(m), eSerializationVersion.v2),
				C(NetMessage.ID_MOBILE_MEDIA_FRAME_ACK, new MobileMediaFrameAck(o), m => new MobileMediaFrameAck(m)),
				C(NetMessage.ID_MOBILE_END_OF_VIDEO_SESSION, new MobileEndOfVideoSession(o), m => new MobileEndOfVideoSession(m)),
				C(NetMessage.ID_MOBILE_PLATFORM_REPORT, new MobilePlatformReport(o, "android", "35693", eTransport.gsm), m => new MobilePlatformReport(m)),
				C(NetMessage.ID_MOBILE_REGISTRATION_REQ, new MobileRegistrationReq(o, "user1", "secret", "35693"), m => new MobileRegistrationReq(m)),
				C(NetMessage.ID_MOBILE_REGISTRATION_RESP, new MobileRegistrationResp(o, eUserAccountStatus.sExpired, "expired"), m => new MobileRegistrationResp(m)),
				C(NetMessage.ID_MOBILE_CLIENT_IP_REPORT, new MobileClientIpReport(o, Ep), m => new MobileClientIpReport(m)),
				C(NetMessage.ID_MOBILE_SET_GRABBER_PARAM_REQ, new MobileSetGrabberParamReq(o, Ep, G, true, false), m => new MobileSetGrabberParamReq(m)),
				C(NetMessage.ID_MOBILE_SET_GRABBER_PARAM_REQ2, new MobileSetGrabberParamReq2(o, Ep, G, false, true, true), m => new MobileSetGrabberParamReq2(m)),
				C(NetMessage.ID_MOBILE_SET_GRABBER_PARAM_RESP, new MobileSetGrabberParamResp(o, G, eGrabberState.paused, "paused"), m => new MobileSetGrabberParamResp(m)),
				C(NetMessage.ID_MOBILE_CAPTURED_FILES_INFO_REQ, new MobileCapturedFilesInfoReq(o, Ep), m => new MobileCapturedFilesInfoReq(m)),
				C(NetMessage.ID_MOBILE_CAPTURED_FILES_INFO_REQ2, new MobileCapturedFilesInfoReq2(o, Ep, G), m => new MobileCapturedFilesInfoReq2(m)),
				C(NetMessage.ID_MOBILE_CAPTURED_FILES_INFO_RESP, new MobileCapturedFilesInfoResp(o, gs, new ArrayList { new CaptureInfo("c1.lsm", new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc), 60000, 300, 123456) }), m => new MobileCapturedFilesInfoResp(m)),
				C(NetMessage.ID_MOBILE_ARCHIVE_PLAYER_CMD_REQ, new MobileArchivePlayerCmdReq(o, Ep, "c1.lsm", ePlayerCommand.set_position, 42), m => new MobileArchivePlayerCmdReq(m)),
				C(NetMessage.ID_MOBILE_ARCHIVE_PLAYER_CMD_RESP, new MobileArchivePlayerCmdResp(o, "c1.lsm", ePlayerCommand.stop, "ended"), m => new MobileArchivePlayerCmdResp(m)),
				C(NetMessage.ID_MOBILE_UPDATE_USER_SETTINGS_REQ, new MobileUpdateUserSettingsReq(o, new UserSettings()), m => new MobileUpdateUserSettingsReq(m)),
				C(NetMessage.ID_MOBILE_UPDATE_USER_SETTINGS_RESP, new MobileUpdateUserSettingsResp(o, new UserSettings(), "denied"), m => new MobileUpdateUserSettingsResp(m)),
				C(NetMessage.ID_MOBILE_SET_MOTION_SETTINGS_REQ, new MobileSetMotionSettingsReq(o, Ep, G, Motion()), m => new MobileSetMotionSettingsReq(m)),
				C(NetMessage.ID_MOBILE_SET_MOTION_SETTINGS_RESP, new MobileSetMotionSettingsResp(o, G, Motion(), "busy"), m => new MobileSetMotionSettingsResp(m)));
		}

		/// <summary>
		/// Originators differ between cases (media_server, broadcaster, presence_server), and Run
		/// checks each one in the header. CamConnResp appears with and without an error text.
		/// </summary>
		[Fact]
		public void MediaAndCamConnectionMessagesRoundTrip()
		{
			eOriginatorType o = eOriginatorType.media_server;
			Run(
				C(NetMessage.ID_MEDIA_SERVER_PING, new MediaServerPing(o, 3, 7, 5, 1200), m => new MediaServerPing(m)),
				C(NetMessage.ID_CAM_ID_REPORT, new CamIDReport(eOriginatorType.broadcaster, G, "user1", "cam1", 17), m => new CamIDReport(m)),
				C(NetMessage.ID_CAM_CONNECTION_REQUEST, new CamConnReq(eOriginatorType.presence_server, 1400, G, "user1"), m => new CamConnReq(m)),
				C(NetMessage.ID_CAM_CONNECTION_RESPONSE, new CamConnResp(o), m => new CamConnResp(m)),
				C(NetMessage.ID_CAM_CONNECTION_RESPONSE, new CamConnResp(o, "camera unreachable"), m => new CamConnResp(m)),
				C(NetMessage.ID_PAUSE_BROADCAST, new PauseBroadcast(eOriginatorType.presence_server), m => new PauseBroadcast(m)),
				C(NetMessage.ID_RESUME_BROADCAST, new ResumeBroadcast(eOriginatorType.presence_server), m => new ResumeBroadcast(m)));
		}

		/// <summary>
		/// Builds a ClientInfo with a Version set after construction, a SystemInfo with a changed
		/// count, and a PresenceServerSettings with a changed port, then round-trips the
		/// administration messages that carry them.
		/// </summary>
		[Fact]
		public void AdministrationAndDiagnosticsMessagesRoundTrip()
		{
			eOriginatorType o = eOriginatorType.system_administrator;
			// The same client is sent alone and inside the lists of ClientListResp and
			// PurgeClientsReq.
			ClientInfo client = new ClientInfo(Ep, eOriginatorType.broadcaster, new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), "user1");
			client.Version = new Version(2, 5);
			SystemInfo info = new SystemInfo(new Version(1, 2));
			info.PublicCamsCount = 4;
			// Settings left modified are written to their file when finalized: saved once here.
			string file = System.IO.Path.GetTempFileName();
			PresenceServerSettings settings = new PresenceServerSettings(file);
			settings.PresencePort = 41001;
			// Save follows the port change, so the saved state includes the new port.
			settings.Save();
			// The file is removed at once; below, the settings object is used only as message
			// data.
			System.IO.File.Delete(file);
			// ClientListResp and both purge requests are in LenientXml, so Run skips the
			// unparsable-body check for them. The diagnostics request carries a list of enum
			// values, which Same compares item by item wherever the list is exposed as a property.
			Run(
				C(NetMessage.ID_CLIENT_ADDED, new ClientAddedReport(o, client), m => new ClientAddedReport(m)),
				C(NetMessage.ID_CLIENT_HANDLER_COUNT_REPORT, new ClientHandlerCountReport(o, 3, 9), m => new ClientHandlerCountReport(m)),
				C(NetMessage.ID_CLIENT_LIST_REQ, new ClientListReq(o, eOriginatorType.mobile), m => new ClientListReq(m)),
				C(NetMessage.ID_CLIENT_LIST_RESP, new ClientListResp(o, new ArrayList { client }), m => new ClientListResp(m)),
				C(NetMessage.ID_IN_QUEUE_SIZE_REPORT, new InQueueSizeReport(o, 31), m => new InQueueSizeReport(m)),
				C(NetMessage.ID_OUT_QUEUE_SIZE_REPORT, new OutQueueSizeReport(o, 32), m => new OutQueueSizeReport(m)),
				C(NetMessage.ID_PURGE_CLIENTS_REQ, new PurgeClientsReq(o, new ArrayList { client }), m => new PurgeClientsReq(m)),
				C(NetMessage.ID_PURGE_USERS_REQ, new PurgeUsersReq(o, new ArrayList { "user1", "user2" }), m => new PurgeUsersReq(m)),
				C(NetMessage.ID_REGISTER_DIAGNOSTICS_LISTENER_REQ, new RegisterDiagnosticsListenerReq(o, new ArrayList { eDiagnosticsType.in_queue_size, eDiagnosticsType.user_list }), m => new RegisterDiagnosticsListenerReq(m)),
				C(NetMessage.ID_SET_PRESENCE_SERVER_SETTINGS_REQ, new SetPresenceServerSettingsReq(o, settings, true), m => new SetPresenceServerSettingsReq(m)),
				C(NetMessage.ID_START_TRANSACTION_REQ, new StartTransactionReq(o, "inv-1", "user1", UserInfo.eServiceType.advanced, 30, 9.5f), m => new StartTransactionReq(m)),
				C(NetMessage.ID_START_TRANSACTION_RESP, new StartTransactionResp(o, "inv-1"), m => new StartTransactionResp(m)),
				C(NetMessage.ID_SYSTEM_INFO_REQ, new SystemInfoReq(o), m => new SystemInfoReq(m)),
				C(NetMessage.ID_SYSTEM_INFO_RESP, new SystemInfoResp(eOriginatorType.presence_server, info), m => new SystemInfoResp(m)));
		}

		/// <summary>
		/// The challenge and response byte arrays include the edge values 0 and 255, which must
		/// survive unchanged. AuthenticationResp appears with and without a reason, and AuthResult
		/// carries an empty string.
		/// </summary>
		[Fact]
		public void AuthenticationMessagesRoundTrip()
		{
			eOriginatorType o = eOriginatorType.broadcaster;
			Run(
				C(NetMessage.ID_AUTHENTICATION_REQ, new AuthenticationReq(o, new UserInfo("user1", "secret", G)), m => new AuthenticationReq(m)),
				C(NetMessage.ID_AUTHENTICATION_RESP, new AuthenticationResp(eOriginatorType.presence_server, eAuthenticationResult.rInvalidPassword, "wrong password"), m => new AuthenticationResp(m)),
				C(NetMessage.ID_AUTHENTICATION_RESP, new AuthenticationResp(eOriginatorType.presence_server, eAuthenticationResult.rOk), m => new AuthenticationResp(m)),
				C(NetMessage.ID_AUTH_IDENTIFICATION_REQUEST, new AuthIdentificationRequest(o, new Version(2, 5), "user1"), m => new AuthIdentificationRequest(m)),
				C(NetMessage.ID_AUTH_CHALLENGE_REQUEST, new AuthChallengeRequest(eOriginatorType.presence_server, "user1", new byte[] { 0, 17, 255 }), m => new AuthChallengeRequest(m)),
				C(NetMessage.ID_AUTH_CHALLENGE_RESPONSE, new AuthChallengeResponse(o, "user1", new byte[] { 4, 5, 6 }), m => new AuthChallengeResponse(m)),
				C(NetMessage.ID_AUTH_RESULT, new AuthResult(eOriginatorType.presence_server, "user1", AuthResult.eType.success, ""), m => new AuthResult(m)));
		}

		/// <summary>
		/// Two bytes are fewer than the three-byte header, and a null buffer has none, so the
		/// header readers must return zero rather than throw. The constructors must mark such a
		/// message invalid. Two of the chosen types have sending constructors that take only an
		/// originator, so here the short header alone has to make them invalid.
		/// </summary>
		[Fact]
		public void HeaderReadersGiveZeroForABufferShorterThanTheHeader()
		{
			Assert.Equal(0, NetMessage.ExtractID(null));
			Assert.Equal(0, NetMessage.ExtractID(new byte[] { 1, 0 }));
			Assert.Equal((eOriginatorType)0, NetMessage.ExtractClientType(new byte[] { 1, 0 }));
			Assert.False(new Ping(new byte[] { 1, 0 }).IsValid);
			Assert.False(new MobileEndOfVideoSession(new byte[] { 1, 0 }).IsValid);
			Assert.False(new MobileExternalIPReq(new byte[] { 1, 0 }).IsValid);
		}
	}
}

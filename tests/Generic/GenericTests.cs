/*
 * Unit tests for the logger, the XML, hex and time helpers, the thread-owned message queue and the
 * network event arguments, each checked through its public calls alone. The logger test writes to
 * a temporary file and reads it back after closing, and it restores the static level mask
 * afterwards. The queue test runs a second thread that owns the queue and compares what that
 * thread receives against what a foreign thread gets.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;
using FenviVo.Events;
using FenviVo.Generic;
using FenviVo.Threading;
using Xunit;

namespace FenviVo.Tests.Generic
{
	public class LoggerTests
	{
		[Fact]
		public void WritesLinesWhoseLevelPassesTheMask()
		{
			string file = Path.GetTempFileName();
			// Logger.Type is static and shared by every test, so its value is saved here and put
			// back in the finally block.
			ulong type = Logger.Type;
			try
			{
				Logger.OpenLog(file, null);
				// With the mask set to 1, the assertions below expect ERROR lines to be written
				// and INFO lines to be dropped.
				Logger.Type = 1;
				Logger.WriteLog("an error line", Logger.LogLevel.ERROR);
				Logger.WriteLog("an info line", Logger.LogLevel.INFO);
				// The trailing arguments are formatted into the message, so the file should hold
				// "grabber cam1".
				Logger.WriteLog("grabber {0}", Logger.LogLevel.ERROR, "cam1");
				Logger.CloseLog();
				// This line is written after CloseLog, and the assertions expect it to be silently
				// lost rather than to reopen the file.
				Logger.WriteLog("after close", Logger.LogLevel.ERROR);

				string text = File.ReadAllText(file);
				Assert.Contains("an error line", text);
				Assert.Contains("grabber cam1", text);
				Assert.DoesNotContain("an info line", text);
				Assert.DoesNotContain("after close", text);
			}
			finally
			{
				Logger.CloseLog();
				Logger.Type = type;
				File.Delete(file);
			}
		}
	}

	public class UtilTests
	{
		[Fact]
		public void XmlReadersGiveDefaultsForMissingRepeatedAndUnparsableNodes()
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<r><a>7</a><b>x</b><c>1</c><c>2</c><d v=\"3\"/></r>");
			XmlNode root = doc.DocumentElement;

			Assert.Equal("7", Util.GetXmlNodeData(root, "a"));
			Assert.Equal(7, Util.GetXmlNodeData(root, "a", 0));
			// Both a missing node and a name that occurs twice (c) give an empty string from the
			// string overload.
			Assert.Equal("", Util.GetXmlNodeData(root, "missing"));
			Assert.Equal("", Util.GetXmlNodeData(root, "c"));
			// The text "x" does not parse as a number, so the caller's default of 5 comes back.
			Assert.Equal(5, Util.GetXmlNodeData(root, "b", 5));
			Assert.True(Util.GetXmlNodeData(root, "missing", true));
			// For the repeated node, the overload that takes a default returns that default rather
			// than either value.
			Assert.Equal("def", Util.GetXmlNodeData(root, "c", "def"));
			Assert.Null(Util.GetXmlNode(root, "missing"));
			Assert.Equal(3, Util.GetXmlNodeAttributeValue(root.SelectSingleNode("d"), "v", 0));
			Assert.Equal(9, Util.GetXmlNodeAttributeValue(root.SelectSingleNode("d"), "w", 9));
		}

		[Fact]
		public void HexAndUnixMillisecondsRoundTrip()
		{
			byte[] data = { 0x00, 0x7f, 0xab, 0xff };
			Assert.Equal("007fabff", Util.ByteArray2HexString(data));
			Assert.Equal("00 7f ab ff", Util.ByteArray2HexString(data, " "));
			// HexString2ByteArray accepts upper-case digits, while ByteArray2HexString writes
			// lower case.
			Assert.True(Util.CompareByteArrays(data, Util.HexString2ByteArray("007FABFF")));
			Assert.Equal("", Util.ByteArray2HexString(null));

			DateTime when = new DateTime(2026, 12, 13, 10, 20, 30, 456, DateTimeKind.Utc);
			long ms = Util.DateTimeToUnixMilliseconds(when);
			// This is 20800 days from 1970-01-01 (56 years with 14 leap days, plus 346 days into
			// 2026), which makes 1797120000 s, plus 37230 s for 10:20:30, times 1000, plus 456 ms.
			Assert.Equal(1797157230456L, ms);
			Assert.Equal(when, Util.UnixMillisecondsToDateTime(ms));
			// Three arbitrary bytes are not an image, so the conversion yields null instead of
			// throwing.
			Assert.Null(Util.ByteArray2Image(new byte[] { 1, 2, 3 }));
		}
	}

	public class ThreadQueueTests
	{
		[Fact]
		public void OwnerThreadDequeuesUntilQuitAndOtherThreadsGetFalse()
		{
			ThreadQueue queue = null;
			uint received = 0;
			bool ended = false;
			// The loop keeps only the last ID it received, and Dequeue returning false ends it.
			Thread owner = new Thread(delegate()
			{
				ThreadMessage msg;
				while (queue.Dequeue(out msg))
					received = msg.ID;
				ended = true;
			});
			// The queue is built after the Thread object because the constructor takes its owner;
			// the delegate reads the captured variable only after Start.
			queue = new ThreadQueue(owner);
			owner.Start();

			queue.Enqueue(new ThreadMessage(ThreadMessage.TM_USER + 1));
			ThreadMessage other;
			// Dequeue from a thread that is not the owner returns false with a null message and
			// leaves the queued message for the owner.
			Assert.False(queue.Dequeue(out other));
			Assert.Null(other);
			queue.Enqueue(new ThreadMessage(ThreadMessage.TM_QUIT));

			Assert.True(owner.Join(5000));
			Assert.True(ended);
			// TM_QUIT ends the owner's loop without being stored, so the last ID received is the
			// user message.
			Assert.Equal(ThreadMessage.TM_USER + 1, received);
		}
	}

	public class NetEventArgsTests
	{
		[Fact]
		public void KeepsItsOwnCopyOfTheData()
		{
			byte[] data = { 1, 2, 3 };
			NetEventArgs e = new NetEventArgs(data, new IPEndPoint(IPAddress.Loopback, 1));
			// Changing the caller's array after construction must not reach e.Data, so the
			// arguments hold their own copy.
			data[0] = 9;
			Assert.Equal(new byte[] { 1, 2, 3 }, e.Data);
		}
	}
}

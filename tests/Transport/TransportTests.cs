/*
 * Tests of the transport layer over loopback: TCP server and client handlers, UDP handlers, the
 * length-prefixed MessageAccumulator and ConnectivityValidator. The Loop helpers provide bounded
 * polling waits, free ports, a thread-based check that UnInit returns in time, and byte patterns
 * that tie each received buffer to the one sent. Handlers report received data through
 * NetEventHandler and server bookkeeping through InternalEventHandler. The tests collect these
 * events into ArrayLists under a lock, because the events arrive on transport threads, and poll
 * the lists with Loop.WaitFor. Handlers are released in finally blocks, so a failed assertion does
 * not leave sockets or threads running.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using FenviVo.Events;
using FenviVo.Net;
using Xunit;

namespace FenviVo.Tests.Transport
{
	/// <summary>
	/// Loopback helpers: bounded waits and free ports.
	/// </summary>
	internal static class Loop
	{
		/// <summary>
		/// Bound in milliseconds for the polling waits, the thread joins and the HTTP read timeout
		/// below.
		/// </summary>
		public const int TIMEOUT = 5000;

		/// <summary>
		/// Polls every 10 ms. It returns false only after a failed check made past the deadline, so
		/// a condition that holds at that moment still passes.
		/// </summary>
		public static bool WaitFor(Func<bool> condition)
		{
			DateTime end = DateTime.Now.AddMilliseconds(TIMEOUT);
			while(!condition())
			{
				if(DateTime.Now > end) return false;
				Thread.Sleep(10);
			}
			return true;
		}

		/// <summary>
		/// Binds port 0 so the system picks a free port, reads the port and releases it. The caller
		/// binds it later, so the port is not reserved in between.
		/// </summary>
		public static int FreePort(bool udp)
		{
			if(udp)
			{
				UdpClient u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
				int port = ((IPEndPoint)u.Client.LocalEndPoint).Port;
				u.Close();
				return port;
			}
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int p = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return p;
		}

		/// <summary>
		/// Runs an UnInit on another thread and tells whether it returned in time.
		/// </summary>
		public static bool Returns(Func<bool> unInit)
		{
			// The worker thread writes result, and it is read only after Join succeeds. On a
			// timeout the call returns false and leaves the background thread running without
			// keeping the process alive.
			bool result = false;
			Thread t = new Thread(() => result = unInit());
			t.IsBackground = true;
			t.Start();
			return t.Join(TIMEOUT) && result;
		}

		/// <summary>
		/// Byte i is (i * 7 + seed) truncated to a byte, so different seeds give different
		/// contents. Example: length 3 with seed 2 gives 2, 9, 16; length 0 gives an empty array.
		/// </summary>
		public static byte[] Bytes(int length, int seed)
		{
			byte[] b = new byte[length];
			for(int i = 0; i < length; i++) b[i] = (byte)(i * 7 + seed);
			return b;
		}
	}

	public class TcpTransportTests
	{
		/// <summary>
		/// Port 0 lets the system choose the port; the helper waits until LocalEndPoint shows a
		/// non-zero port before any client connects to it.
		/// </summary>
		private static TcpServer StartServer(ArrayList received, ArrayList internals)
		{
			TcpServer server = new TcpServer(0);
			// Both lists are locked on themselves when handlers add to them, matching the lock
			// taken in Count.
			server.NetEventHandler += (s, e) => { lock(received) received.Add(e); };
			server.InternalEventHandler += (s, e) => { lock(internals) internals.Add(e); };
			Assert.True(server.Init());
			Assert.True(Loop.WaitFor(() => server.LocalEndPoint != null && server.LocalEndPoint.Port != 0));
			return server;
		}

		private static TcpCommHandler Connect(TcpServer server, ArrayList received)
		{
			// Connects to loopback on the port the server reported. received may be null for
			// clients whose incoming data is not checked.
			TcpCommHandler ch = new TcpCommHandler(new IPEndPoint(IPAddress.Loopback, server.LocalEndPoint.Port));
			if(received != null) ch.NetEventHandler += (s, e) => { lock(received) received.Add(e); };
			Assert.True(ch.Init());
			return ch;
		}

		private static int Count(ArrayList list, InternalEventArgs.eType type)
		{
			int n = 0;
			// Takes the same lock as the handlers, so a count is never read in the middle of an
			// add.
			lock(list) foreach(InternalEventArgs e in list) if(e.Type == type) n++;
			return n;
		}

		/// <summary>
		/// The server must report the client's own port in tClientHandlerAdded, deliver each
		/// message whole and in order, send back through its handler, and drop the handler on
		/// disconnect.
		/// </summary>
		[Fact]
		public void MessagesCrossEachWayWholeAndInOrderAndTheServerReportsConnectAndDisconnect()
		{
			ArrayList atServer = new ArrayList(), atClient = new ArrayList(), internals = new ArrayList();
			TcpServer server = StartServer(atServer, internals);
			TcpCommHandler client = null;
			try
			{
				client = Connect(server, atClient);
				Assert.True(Loop.WaitFor(() => Count(internals, InternalEventArgs.eType.tClientHandlerAdded) == 1));
				// The added event's Data is the client's endpoint as seen by the server; it must
				// match the client's local port, and it is the key used with GetCommHandler below.
				IPEndPoint clientEP = (IPEndPoint)((InternalEventArgs)internals[0]).Data;
				Assert.Equal(client.LocalPort, clientEP.Port);

				// sizes across the 4096-byte reads of the receiver, an empty one included
				int[] sizes = { 10, 0, 70000, 1, 4093 };
				// Each message is seeded with its index, so a swap or merge between messages shows
				// up as a content mismatch.
				for(int i = 0; i < sizes.Length; i++) Assert.True(client.Send(Loop.Bytes(sizes[i], i)));
				// Waiting for the count and then checking each index shows that every message
				// arrived in order, with the empty one as its own event.
				Assert.True(Loop.WaitFor(() => atServer.Count == sizes.Length));
				for(int i = 0; i < sizes.Length; i++)
				{
					Assert.Equal(Loop.Bytes(sizes[i], i), ((NetEventArgs)atServer[i]).Data);
				}
				Assert.Equal(clientEP, ((NetEventArgs)atServer[0]).RemoteEndPoint);

				// Both SendTo with a null endpoint and Send on the server's handler must reach
				// this client.
				CommHandler serverSide = server.GetCommHandler(clientEP);
				Assert.True(serverSide.SendTo(Loop.Bytes(5000, 1), null));
				Assert.True(serverSide.Send(Loop.Bytes(3, 2)));
				Assert.True(Loop.WaitFor(() => atClient.Count == 2));
				Assert.Equal(Loop.Bytes(5000, 1), ((NetEventArgs)atClient[0]).Data);
				Assert.Equal(Loop.Bytes(3, 2), ((NetEventArgs)atClient[1]).Data);

				// Going through Loop.Returns makes a hang fail the test instead of blocking it;
				// the server must then raise exactly one removal event.
				Assert.True(Loop.Returns(client.UnInit));
				Assert.True(Loop.WaitFor(() => Count(internals, InternalEventArgs.eType.tClientHandlerRemoved) == 1));
				Assert.Equal(0, server.ConnectedClients);
				Assert.Null(server.GetCommHandler(clientEP));
			}
			finally
			{
				// Runs even when the client was already uninitialized above; the result is not
				// checked.
				if(client != null) client.UnInit();
				Assert.True(Loop.Returns(server.UnInit));
			}
		}

		[Fact]
		public void ServerRefusesConnectionsPastMaxAndRemovesClientsIdlePastTheirTimeToLive()
		{
			ArrayList internals = new ArrayList();
			TcpServer server = new TcpServer(0);
			server.MaxConnections = 2;
			// With at most two clients and a one-second time to live, a third connection is closed
			// right away, and a client that never sends is removed while one that keeps sending
			// stays.
			server.CommHandlerTimeToLive = TimeSpan.FromMilliseconds(1000);
			server.InternalEventHandler += (s, e) => { lock(internals) internals.Add(e); };
			Assert.True(server.Init());
			TcpCommHandler silent = null, chatty = null, refused = null;
			try
			{
				Assert.True(Loop.WaitFor(() => server.LocalEndPoint.Port != 0));
				silent = Connect(server, null);
				chatty = Connect(server, null);
				Assert.True(Loop.WaitFor(() => server.ConnectedClients == 2));

				// accepted then closed at once: its receiver sees the end of the stream
				refused = Connect(server, null);
				Assert.True(Loop.WaitFor(() => !refused.IsActive));
				// Only two added events: the third connection was never registered as a client
				// handler.
				Assert.Equal(2, Count(internals, InternalEventArgs.eType.tClientHandlerAdded));

				// the silent client is dropped and sees it go; the one that keeps sending stays
				Assert.True(Loop.WaitFor(() => chatty.Send(new byte[1]) && server.ConnectedClients == 1));
				Assert.True(Loop.WaitFor(() => Count(internals, InternalEventArgs.eType.tClientHandlerRemoved) == 1));
				Assert.True(Loop.WaitFor(() => !silent.IsActive));
				// Fifteen sends 100 ms apart span 1.5 s, longer than the one-second time to live,
				// so chatty would be removed by now if sending did not count as activity.
				for(int i = 0; i < 15; i++)
				{
					Assert.True(chatty.Send(new byte[1]));
					Thread.Sleep(100);
				}
				Assert.Equal(1, server.ConnectedClients);
				Assert.True(chatty.IsActive);
			}
			finally
			{
				if(silent != null) silent.UnInit();
				if(chatty != null) chatty.UnInit();
				if(refused != null) refused.UnInit();
				Assert.True(Loop.Returns(server.UnInit));
			}
		}

		[Fact]
		public void ServerListensOnceInitReturnsAndCanBeUnInitAtOnce()
		{
			// Ten fresh ports: a plain TcpClient connecting right after Init must succeed, so the
			// port is listening when Init returns, and UnInit must still return after that
			// connection.
			for(int i = 0; i < 10; i++)
			{
				int port = Loop.FreePort(false);
				TcpServer server = new TcpServer(port);
				Assert.True(server.Init());
				using(TcpClient client = new TcpClient())
				{
					client.Connect(IPAddress.Loopback, port);
				}
				Assert.True(Loop.Returns(server.UnInit));
			}
		}

		[Fact]
		public void InitReturnsFalseWhenTheServerCannotStart()
		{
			// a time to live the idle timer cannot take fails before the dispatcher exists
			TcpServer early = new TcpServer(0);
			early.CommHandlerTimeToLive = TimeSpan.Zero;
			Assert.False(early.Init());
			// UnInit has to return even after a failed Init.
			Assert.True(Loop.Returns(early.UnInit));

			// a port already in use fails in Init, not later on the listener thread
			TcpListener taken = new TcpListener(IPAddress.Any, 0);
			// The listener holds the port for the whole try block and is stopped in finally, even
			// if an assertion fails.
			taken.Start();
			try
			{
				TcpServer busy = new TcpServer(((IPEndPoint)taken.LocalEndpoint).Port);
				Assert.False(busy.Init());
				Assert.True(Loop.Returns(busy.UnInit));
			}
			finally
			{
				taken.Stop();
			}
		}
	}

	public class UdpTransportTests
	{
		[Fact]
		public void DatagramsCrossEachWayAsNetEventsAndUnInitReturns()
		{
			// a listens on a known port; b lets the system choose its port on the first send
			ushort portA = (ushort)Loop.FreePort(true);
			// a binds the known port and has no remote endpoint; b has only a remote endpoint,
			// pointing at a.
			UdpCommHandler a = new UdpCommHandler(portA);
			UdpCommHandler b = new UdpCommHandler(new IPEndPoint(IPAddress.Loopback, portA));
			ArrayList atA = new ArrayList(), atB = new ArrayList();
			a.NetEventHandler += (s, e) => { lock(atA) atA.Add(e); };
			b.NetEventHandler += (s, e) => { lock(atB) atB.Add(e); };
			try
			{
				Assert.True(a.Init());
				Assert.True(b.Init());

				Assert.True(b.Send(Loop.Bytes(100, 1)));
				Assert.True(Loop.WaitFor(() => atA.Count == 1));
				NetEventArgs got = (NetEventArgs)atA[0];
				// got.RemoteEndPoint holds b's system-chosen port and is used below for the reply.
				Assert.Equal(Loop.Bytes(100, 1), got.Data);

				// a has no remote endpoint of its own: Send fails, SendTo answers the sender
				Assert.False(a.Send(Loop.Bytes(3, 0)));
				Assert.True(a.SendTo(Loop.Bytes(7, 2), got.RemoteEndPoint));
				Assert.True(Loop.WaitFor(() => atB.Count == 1));
				Assert.Equal(Loop.Bytes(7, 2), ((NetEventArgs)atB[0]).Data);
				// The reply must come from a's known port.
				Assert.Equal(portA, ((NetEventArgs)atB[0]).RemoteEndPoint.Port);
			}
			finally
			{
				Assert.True(Loop.Returns(a.UnInit));
				Assert.True(Loop.Returns(b.UnInit));
			}
			// Checked after both UnInit calls have returned.
			Assert.False(a.IsActive);
		}
	}

	public class MessageAccumulatorTests
	{
		/// <summary>
		/// Builds one stream of four messages. Each has a 4-byte BitConverter length in machine
		/// byte order followed by the body. The stream is fed split at every position, then one
		/// byte at a time, then again after a protocol error and a Reset.
		/// </summary>
		[Fact]
		public void RebuildsMessagesFromAStreamCutAtEveryPosition()
		{
			// The empty message must still produce its own event from a zero length prefix.
			byte[][] messages = { Loop.Bytes(9, 1), new byte[0], Loop.Bytes(1, 2), Loop.Bytes(300, 3) };
			byte[] stream = new byte[0];
			foreach(byte[] m in messages)
			{
				// Each message adds 4 prefix bytes plus its body: (4+9) + (4+0) + (4+1) + (4+300)
				// = 326 bytes in all.
				byte[] framed = new byte[stream.Length + 4 + m.Length];
				Array.Copy(stream, framed, stream.Length);
				Array.Copy(BitConverter.GetBytes(m.Length), 0, framed, stream.Length, 4);
				Array.Copy(m, 0, framed, stream.Length + 4, m.Length);
				stream = framed;
			}

			// cut runs from 0 to the full length inclusive, so an empty first or second append is
			// covered, as is a split inside every prefix and body.
			for(int cut = 0; cut <= stream.Length; cut++)
			{
				ArrayList got = new ArrayList();
				MessageAccumulator acc = new MessageAccumulator(null);
				acc.NetEventHandler += (s, e) => got.Add(e.Data);
				acc.Append(stream, 0, cut);
				acc.Append(stream, cut, stream.Length - cut);
				// Events must come in stream order with exact contents; Assert.Equal compares the
				// arrays element by element.
				Assert.Equal(messages, (byte[][])got.ToArray(typeof(byte[])));
			}

			// one byte per read
			ArrayList single = new ArrayList();
			MessageAccumulator bytewise = new MessageAccumulator(null);
			bytewise.NetEventHandler += (s, e) => single.Add(e.Data);
			for(int i = 0; i < stream.Length; i++) bytewise.Append(stream, i, 1);
			Assert.Equal(messages, (byte[][])single.ToArray(typeof(byte[])));

			// a negative length breaks the protocol; Reset drops a half-read length prefix
			MessageAccumulator bad = new MessageAccumulator(null);
			// The four bytes of -1 read back as a negative length, and Append rejects it by
			// throwing.
			Assert.Throws<ProtocolViolationException>(() => bad.Append(BitConverter.GetBytes(-1), 0, 4));
			bad.Reset();
			bad.Append(new byte[] { 0xff, 0xff }, 0, 2);
			// The two 0xff bytes are half a prefix; without this Reset they would join the next
			// append and shift every message that follows.
			bad.Reset();
			ArrayList after = new ArrayList();
			// Attached only now, so only events from the clean stream are collected.
			bad.NetEventHandler += (s, e) => after.Add(e.Data);
			bad.Append(stream, 0, stream.Length);
			Assert.Equal(messages, (byte[][])after.ToArray(typeof(byte[])));
		}
	}

	public class ConnectivityValidatorTests
	{
		/// <summary>
		/// A one-request HTTP listener on loopback: reads the endpoint at the end of the request
		/// path, connects back to it and sends "OK" when told to, then answers with an empty body.
		/// </summary>
		private static Thread Serve(TcpListener http, bool callBack)
		{
			Thread t = new Thread(() =>
			{
				// Any failure, such as the listener being stopped before a client connects, ends
				// the thread quietly; the test checks only the validator's result and that this
				// thread exits.
				try
				{
					using(TcpClient c = http.AcceptTcpClient())
					{
						NetworkStream s = c.GetStream();
						s.ReadTimeout = Loop.TIMEOUT;
						byte[] buf = new byte[4096];
						// A single Read is taken as the whole request, and the path is the second
						// space-separated token of the request line.
						string request = Encoding.ASCII.GetString(buf, 0, s.Read(buf, 0, buf.Length));
						string path = request.Split(' ')[1];
						// The endpoint is the URL-unescaped last path segment; its port is the
						// text after the last colon.
						string ep = Uri.UnescapeDataString(path.Substring(path.LastIndexOf('/') + 1));
						if(callBack)
						{
							using(TcpClient back = new TcpClient())
							{
								// Connects back on loopback to the validator's port and writes two
								// ASCII bytes before closing.
								back.Connect(IPAddress.Loopback, int.Parse(ep.Substring(ep.LastIndexOf(':') + 1)));
								back.GetStream().Write(Encoding.ASCII.GetBytes("OK"), 0, 2);
							}
						}
						// An empty HTTP/1.0 reply with Connection: close, so the client's read
						// ends when the socket closes.
						byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
						s.Write(reply, 0, reply.Length);
					}
				}
				catch(Exception)
				{
				}
			});
			t.IsBackground = true;
			t.Start();
			return t;
		}

		/// <summary>
		/// Only a server that is up and connects back should make validation succeed; a server that
		/// answers without calling back, or no server at all, must give false.
		/// </summary>
		[Theory]
		[InlineData(true, true, true)]
		[InlineData(true, false, false)]
		[InlineData(false, false, false)]
		public void SucceedsOnlyWhenTheRequestServerConnectsBack(bool serverUp, bool callBack, bool expected)
		{
			TcpListener http = new TcpListener(IPAddress.Loopback, 0);
			http.Start();
			int httpPort = ((IPEndPoint)http.LocalEndpoint).Port;
			// The port is read before stopping, so for the no-server case the validator targets a
			// port with nothing listening.
			if(!serverUp) http.Stop();
			Thread server = serverUp ? Serve(http, callBack) : null;
			try
			{
				// The validator's own endpoint on a free port; the test server connects back to
				// this port.
				IPEndPoint ep = new IPEndPoint(IPAddress.Loopback, Loop.FreePort(false));
				ConnectivityValidator validator = new ConnectivityValidator("http://127.0.0.1:" + httpPort + "/check/", ep, 500);
				bool result = false;
				// Running on a background thread turns a blocking validation into a failed Join
				// instead of a hung test.
				Thread t = new Thread(() => result = validator.ValidateConnectivity());
				t.IsBackground = true;
				t.Start();
				Assert.True(t.Join(Loop.TIMEOUT));
				Assert.Equal(expected, result);
			}
			finally
			{
				// Stopping the listener ends an AcceptTcpClient that is still waiting, so the
				// serve thread can exit and be joined.
				http.Stop();
				if(server != null) Assert.True(server.Join(Loop.TIMEOUT));
			}
		}
	}
}

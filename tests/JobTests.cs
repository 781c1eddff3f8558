/*
 * Runs end-to-end checks of the P2P provider with real PeerManagers talking over loopback TCP.
 * Each manager is wrapped in a Node that logs every event as a line of text. Each test links its
 * nodes with ConnectTo and drives one job, either through the managers or through a raw socket
 * that writes wire bytes by hand. It then waits for logged lines or ReportStatus keys. Leaving
 * each using block starts the nodes' shutdown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using libcommon;
using Xunit;

namespace Ixrodor.Providers.P2P.Tests
{
	/// <summary>
	/// The jobs of the provider, between PeerManagers on loopback.
	/// </summary>
	public class JobTests
	{
		/// <summary>
		/// Carries milliseconds and UTC kind, so the round-tripped comment time shows a seven-digit
		/// fraction and a trailing Z.
		/// </summary>
		static readonly DateTime Time = new DateTime(2026, 12, 14, 7, 5, 3, 250, DateTimeKind.Utc);

		static Comment CommentAt(DateTime time, DateTime? serverTime)
		{
			// The logged comment joins body and data with a pipe, giving name|line two and
			// sage|data two.
			return new Comment(7, time, new[] { "name", "line two" }, new[] { "sage", "data two" }, CommentType.None, serverTime);
		}

		[Fact]
		public void NodesConnectAndGreetEachOther()
		{
			using (var a = new Node(true))
			using (var b = new Node(false))
			{
				b.ConnectTo(a);

				foreach (var node in new[] { a, b })
				{
					node.Wait("handshake 1.20");
					node.Wait("established");
					node.Wait("packet ENTRYPOINT");
					node.Wait("packet FEEDBACK");
					Assert.Equal(1, node.Manager.SessionCount);
				}
				b.Wait("directive BOOST 60.00");
				Assert.Equal(a.EndPoint, b.Manager.GetRemoteEndPoints().Single());
				// The accepting node's status line ends in (P), the connecting node's in (A).
				Assert.EndsWith("(P)", a.Status()["p2p:node#1"]);
				Assert.EndsWith("(A)", b.Status()["p2p:node#1"]);
			}
		}

		[Fact]
		public void NodeShutsDownWithItsSessions()
		{
			using (var a = new Node(true))
			using (var b = new Node(false))
			{
				b.ConnectTo(a);
				var stopped = new ManualResetEventSlim();
				a.Manager.ShutdownCompleted += worker => stopped.Set();

				// ShutdownAsync returns at once, so the ShutdownCompleted event is what shows the
				// manager has stopped; after that the peer sees the session drop and the port
				// refuses connections.
				a.Manager.ShutdownAsync();
				Assert.True(stopped.Wait(TimeSpan.FromSeconds(10)));
				b.Wait("disconnected");
				Assert.Throws<SocketException>(() => Node.Raw(a.Port.Value));
			}
		}

		[Fact]
		public void HandshakeRefusalsAndFailuresAreReported()
		{
			using (var a = new Node(true))
			using (var raw = Node.Raw(a.Port.Value))
			{
				raw.Send(new byte[] { 2, 0 });
				// Sending major 2 gets back the node's own 1.20 and a REJECT_MAJOR code. Four
				// bytes are asked for but three expected, so this also needs the node to close the
				// socket, which makes Read stop early.
				Assert.Equal(new byte[] { 1, 20, (byte)ErrorCode.REJECT_MAJOR }, Node.Read(raw, 4));
				a.Wait("failed ExchangeProtocolVersion");
				a.Wait("newer 2.0");
			}
			using (var b = new Node(false))
			{
				b.Wait("notfound news");
				// FreePort gives a port nothing listens on, so connecting fails and p2p:failed
				// counts one failure.
				b.Manager.RegisterNode(new IPEndPoint(IPAddress.Loopback, Node.FreePort()), DateTime.UtcNow);
				b.Wait("failed EstablishConnection");
				Assert.Equal("1", b.Status()["p2p:failed"]);
			}
		}

		[Fact]
		public void IntroducedNodeLearnsAndConnectsToTheOthers()
		{
			using (var a = new Node(true))
			using (var b = new Node(true))
			using (var c = new Node(false))
			{
				a.ConnectTo(b);
				c.ConnectTo(a);

				// c's only session is to a, which answers INTRODUCE with ADVERTISE carrying b's
				// endpoint. c then connects to b, so b ends with two sessions.
				c.Sessions.Single().SendAsync("INTRODUCE");
				Assert.Contains(b.EndPoint.ToString(), c.Wait("packet ADVERTISE"));
				Node.Until(() => c.Manager.GetRemoteEndPoints().Contains(b.EndPoint));
				Assert.Equal(2, b.Manager.SessionCount);
			}
		}

		[Fact]
		public void WhoIsAnsweredWithTheProgramName()
		{
			using (var a = new Node(true))
			using (var b = new Node(false))
			{
				b.ConnectTo(a);
				b.Sessions.Single().SendAsync("WHO");
				Assert.Equal("directive IAM " + Assembly.GetEntryAssembly().FullName, b.Wait("directive IAM"));
				Assert.Contains("sent WHO", b.Log);
			}
		}

		[Fact]
		public void DisconnectAllPartsBothSidesAndStopsListening()
		{
			using (var a = new Node(true))
			using (var b = new Node(false))
			{
				b.ConnectTo(a);
				// With true, a also closes its listener, as the last connect attempt shows.
				a.Manager.DisconnectAll(true);

				b.Wait("packet BYE");
				a.Wait("packet FIN");
				foreach (var node in new[] { a, b })
				{
					node.Wait("shutdown");
					node.Wait("disconnected");
					Node.Until(() => node.Manager.SessionCount == 0);
				}
				Assert.Throws<SocketException>(() => Node.Raw(a.Port.Value));
			}
		}

		[Fact]
		public void BroadcastReachesPeersAsBoostingComments()
		{
			using (var a = new Node(true))
			using (var b = new Node(false))
			{
				b.ConnectTo(a);
				var key = new ArticleKey(Node.Board, "1001");

				a.Manager.Broadcast(null, key, CommentAt(Time, Time.AddSeconds(2)), true);
				// The boost flag turns the None comment into Boosting, and the server time arrives
				// without a Z, so its kind is not UTC.
				Assert.Equal("comment http://localhost/news/1001/ 7 2026-12-14T07:05:03.2500000Z name|line two sage|data two Boosting 2026-12-14T07:05:05.2500000",
					b.Wait("comment"));
				Assert.Throws<ArgumentException>(() => a.Manager.Broadcast(null, key, CommentAt(DateTime.Now, null), true));

				// A peer whose program is older than 5.9.6488.23111 is heard, but its comments are dropped.
				using (var raw = Node.Raw(a.Port.Value))
				{
					// Four 4-byte ints give 16 bytes of program version. With the two protocol
					// bytes and the 16-byte Guid that makes 34 bytes, and 34 are read back as the
					// node's reply.
					var program = new[] { 5, 9, 6488, 23110 }.SelectMany(BitConverter.GetBytes);
					raw.Send(new byte[] { 1, 20 }.Concat(program).Concat(Guid.NewGuid().ToByteArray()).ToArray());
					Node.Read(raw, 34);
					// The count line holds the command plus its arguments: six for BROADCAST and
					// its five lines, one for PING. The PING behind it shows the broadcast was
					// read.
					raw.Send(Encoding.ASCII.GetBytes("-1\r\n6\r\nBROADCAST\r\n" + key + "\r\n8\r\n2026/12/14 07:05:03\r\nname\r\n\r\n1\r\nPING\r\n"));
					a.Wait("directive PING");
					Thread.Sleep(300);
					Assert.DoesNotContain(a.Log, e => e.StartsWith("comment"));
				}
			}
		}

		[Fact]
		public void SubscribersGetDelayFeedbackUntilTheyLeave()
		{
			using (var a = new Node(true))
			using (var b = new Node(false))
			using (var c = new Node(false))
			{
				b.ConnectTo(a);
				c.ConnectTo(a);
				var k1 = new ArticleKey(Node.Board, "1");
				var k2 = new ArticleKey(Node.Board, "2");
				// The same article on another host shares the crawler, and keeps its own key.
				var mirrored = new ArticleKey(new BoardKey("mirror.example", "news"), "1");

				b.Manager.Subscribe(new[] { k1, k2 });
				c.Manager.Subscribe(new[] { mirrored });
				// Status counts subscribers per article number, so b's key 1 and c's mirrored key
				// 1 add up to 2.
				Node.Until(() => a.Status().GetValueOrDefault("p2p:cond:1") == "2" && a.Status().GetValueOrDefault("p2p:cond:2") == "1");
				a.Manager.Broadcast(null, k1, CommentAt(Time, Time.AddSeconds(3.5)), false);
				// The delay is server time minus comment time, 3.5 seconds, and each subscriber
				// gets it under its own key.
				Assert.Equal("delay " + k1 + " " + 3.5, b.Wait("delay"));
				Assert.Equal("delay " + mirrored + " " + 3.5, c.Wait("delay"));

				// Subscribing again replaces b's set, leaving article 1 to c alone until c
				// disconnects.
				b.Manager.Subscribe(new[] { k2 });
				Node.Until(() => a.Status().GetValueOrDefault("p2p:cond:1") == "1");
				c.Manager.DisconnectAll(false);
				Node.Until(() => !a.Status().ContainsKey("p2p:cond:1"));
				Assert.Equal("1", a.Status()["p2p:cond:2"]);

				b.Manager.DisconnectAll(false);
				Node.Until(() => !a.Status().Keys.Any(k => k.StartsWith("p2p:cond:")));
			}
		}

		[Fact]
		public void ProductAdvertReachesPeersOnce()
		{
			using (var a = new Node(true))
			using (var b = new Node(false))
			{
				b.ConnectTo(a);
				var bindings = new[] { new ArticleKey(Node.Board, "5"), new ArticleKey(new BoardKey("other.example", "misc"), "6") };

				// With b as a's only peer the call returns 1. The logged line shows empty tag and
				// node tag fields and count 0.
				Assert.Equal(1, a.Manager.AdvertiseProduct("ASIN", "B000TEST", "", "alice", "good", bindings));
				Assert.Equal("product ASIN B000TEST  alice good  http://localhost/news/5/,http://localhost/news/6/ 0", b.Wait("product"));
				// B relays it back to A, and A on to B, which has seen it already.
				Thread.Sleep(500);
				Assert.Single(b.Log, e => e.StartsWith("product"));
			}
		}

		[Fact]
		public void QueryReachesPeersAsDirective()
		{
			using (var a = new Node(true))
			using (var b = new Node(false))
			{
				b.ConnectTo(a);
				a.Manager.BroadcastQuery("q1", "FIND", "x", "y");
				Assert.Equal("directive QUERY q1 FIND x y", b.Wait("directive QUERY"));
			}
		}

		[Fact]
		public void NodePublishesItselfToTheOfficialServer()
		{
			// The finally block clears OFFICIAL_SERVER and stops the server even when an assertion
			// fails.
			var url = "http://127.0.0.1:" + Node.FreePort() + "/";
			var server = new OfficialServer.OfficialServer(url);
			new Thread(server.Run) { IsBackground = true }.Start();
			Environment.SetEnvironmentVariable("OFFICIAL_SERVER", url);
			try
			{
				using (var a = new Node(true))
				using (var b = new Node(false))
				{
					var published = "127.0.0.1:" + a.Port;
					// The listening node registers as news host:port, and b gets that address back
					// among the ENTRYPOINT fields.
					Node.Until(() => server.Registrations.ToArrayLocked().Contains("news " + published));
					b.ConnectTo(a);
					Assert.Contains(published, b.Wait("packet ENTRYPOINT").Split(' '));
				}
			}
			finally
			{
				Environment.SetEnvironmentVariable("OFFICIAL_SERVER", null);
				server.Stop();
			}
		}
	}
}

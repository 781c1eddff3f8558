/*
 * Wraps one PeerManager on loopback with a service that types every comment as None. Each manager
 * event appends a text line to Log, so tests match line prefixes. Wait and Until poll for up to
 * ten seconds, and ConnectTo blocks until the session exists on both sides. Raw and Read let a
 * test speak the wire protocol through a bare socket. Dispose only starts ShutdownAsync and does
 * not wait for it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Ixrodor.Providers.P2P.Tests
{
	/// <summary>
	/// A PeerManager on loopback, started as a host starts it, that writes each event it fires to Log.
	/// </summary>
	sealed class Node : IDisposable
	{
		public static readonly BoardKey Board = new BoardKey("localhost", "news");

		class TestService : Service
		{
			public override CommentType CheckCommentType(int number, string[] body, string[] data)
			{
				return CommentType.None;
			}
		}

		public readonly PeerManager Manager;
		/// <summary>
		/// Null for a node that does not listen; EndPoint then throws, since it reads Port.Value.
		/// </summary>
		public readonly int? Port;
		public readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();
		public readonly ConcurrentQueue<ISession> Sessions = new ConcurrentQueue<ISession>();

		public Node(bool listen)
		{
			Port = listen ? FreePort() : (int?)null;
			Manager = new PeerManager(Guid.NewGuid(), new TestService(), Board, Port);
			Manager.OnHandshakeCompleted += (remote, protocol, program) => Log.Enqueue("handshake " + protocol);
			Manager.OnHandshakeFailed += (remote, phase, message) => Log.Enqueue("failed " + phase);
			Manager.OnDetectNewProtocol += version => Log.Enqueue("newer " + version);
			Manager.OnPeerNotFound += category => Log.Enqueue("notfound " + category);
			Manager.OnDidEstablishSession += session =>
			{
				Sessions.Enqueue(session);
				Log.Enqueue("established");
			};
			Manager.OnShutdownSession += session => Log.Enqueue("shutdown");
			Manager.OnDisconnectedSession += session => Log.Enqueue("disconnected");
			// Request data is joined with spaces, which lets a test split the ENTRYPOINT line into
			// addresses.
			Manager.OnPacketIncoming += (session, tr) => Log.Enqueue("packet " + tr.Command + " " + string.Join(" ", tr.RequestData));
			Manager.OnPacketOutgoing += (session, tr) => Log.Enqueue("sent " + tr.Command);
			Manager.OnReceiveDirective += (session, command, args) =>
			{
				Log.Enqueue("directive " + command + " " + string.Join(" ", args));
				return true;
			};
			// A null server time becomes an empty last field, because string.Join writes null as
			// empty.
			Manager.OnReceiveComment += (source, key, c) => Log.Enqueue(string.Join(" ", "comment", key, c.Number, c.Time.ToString("o"),
				string.Join("|", c.Body), string.Join("|", c.Data), c.Type, c.ServerTime?.ToString("o")));
			Manager.OnDelayFeedback += (key, delay) => Log.Enqueue("delay " + key + " " + delay.TotalSeconds);
			Manager.OnAdvertiseProduct += (source, idType, productId, tag, name, comment, nodeTag, bindings, count) =>
				Log.Enqueue(string.Join(" ", "product", idType, productId, tag, name, comment, nodeTag, string.Join(",", bindings.Select(k => k.ToString())), count));
			// Both preparing and starting must succeed, or the constructor fails the test.
			Assert.True(Manager.PrepareOrDestroy());
			Assert.True(Manager.StartOrDestroy());
		}

		public IPEndPoint EndPoint
		{
			get { return new IPEndPoint(IPAddress.Loopback, Port.Value); }
		}

		public Dictionary<string, string> Status()
		{
			var dict = new Dictionary<string, string>();
			Manager.ReportStatus(dict);
			return dict;
		}

		/// <summary>Registers the listening node and waits for the session on both sides.</summary>
		public void ConnectTo(Node server)
		{
			// Waiting for one more session than before, rather than exactly one, lets a second
			// client join a server that already has peers.
			var sessions = server.Manager.SessionCount;
			Manager.RegisterNode(server.EndPoint, DateTime.UtcNow);
			Until(() => Manager.GetRemoteEndPoints().Contains(server.EndPoint) && server.Manager.SessionCount > sessions);
		}

		/// <summary>Waits for the count-th event that starts with the prefix, and returns it.</summary>
		public string Wait(string prefix, int count = 1)
		{
			string found = null;
			// Skip(count - 1) picks the count-th match. Enumerating a ConcurrentQueue reads a
			// snapshot while handlers keep enqueuing.
			Until(() => (found = Log.Where(e => e.StartsWith(prefix)).Skip(count - 1).FirstOrDefault()) != null);
			return found;
		}

		public void Dispose()
		{
			Manager.ShutdownAsync();
		}

		public static void Until(Func<bool> condition)
		{
			// The condition is checked every 20 ms; past ten seconds the assertion fails with
			// timed out.
			var deadline = DateTime.UtcNow.AddSeconds(10);
			while (!condition())
			{
				Assert.True(DateTime.UtcNow < deadline, "timed out");
				Thread.Sleep(20);
			}
		}

		public static int FreePort()
		{
			// Port 0 lets the system pick a free port, which is released when the listener stops
			// so the node can bind it.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>A peer of our own bytes, connected to the node's port.</summary>
		public static Socket Raw(int port)
		{
			// The ten-second receive timeout makes Read throw instead of blocking on a silent
			// node.
			var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 10000 };
			socket.Connect(IPAddress.Loopback, port);
			return socket;
		}

		public static byte[] Read(Socket socket, int size)
		{
			var data = new List<byte>();
			var buffer = new byte[size];
			int received;
			// Each Receive asks only for the bytes still missing. A zero return means the peer
			// closed, so fewer than size bytes can come back.
			while (data.Count < size && (received = socket.Receive(buffer, size - data.Count, SocketFlags.None)) > 0)
				data.AddRange(buffer.Take(received));
			return data.ToArray();
		}
	}
}

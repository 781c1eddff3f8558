// The README's example: a short host that runs one node. Usage: PORT [HOST:PORT ...]
using System;
using System.Linq;
using System.Threading;
using Ixrodor;
using Ixrodor.Providers.P2P;
using libnet;

namespace Example
{
	/// <summary>
	/// Gives every comment CommentType.None, whatever its number, body or data.
	/// </summary>
	class ExampleService : Service
	{
		public override CommentType CheckCommentType(int number, string[] body, string[] data)
		{
			return CommentType.None;
		}
	}

	static class Program
	{
		static void Main(string[] args)
		{
			var board = new BoardKey("localhost", "example");
			var article = new ArticleKey(board, "1");
			// A missing or non-numeric first argument, the port, throws here before any handler is
			// attached.
			var manager = new PeerManager(Guid.NewGuid(), new ExampleService(), board, int.Parse(args[0]));
			manager.OnReceiveComment += (source, key, comment) =>
				Console.WriteLine("comment {0} #{1} {2:u}: {3}", key, comment.Number, comment.Time, string.Join(" / ", comment.Body));
			manager.OnHandshakeCompleted += (remote, protocol, program) =>
				Console.WriteLine("handshake with {0}: protocol {1}, program {2}", remote, protocol, program);
			manager.OnHandshakeFailed += (remote, phase, message) =>
				Console.WriteLine("handshake with {0} failed at {1}: {2}", remote, phase, message);
			manager.OnDidEstablishSession += session => Console.WriteLine("session with {0} established", session.RemoteEndPoint);
			manager.OnDisconnectedSession += session => Console.WriteLine("session with {0} disconnected", session.RemoteEndPoint);
			manager.OnReceiveDirective += (session, command, lines) =>
			{
				Console.WriteLine("directive {0} {1}", command, string.Join(" ", lines));
				return true;
			};
			// Set by ShutdownCompleted, so the wait at the end of Main can stop early.
			var finished = new ManualResetEvent(false);
			manager.ShutdownCompleted += worker => finished.Set();
			// StartOrDestroy runs only after PrepareOrDestroy returned true; either failure ends
			// Main.
			if (!manager.PrepareOrDestroy() || !manager.StartOrDestroy())
			{
				Console.Error.WriteLine("the node did not start");
				return;
			}

			// Each further argument is read as HOST:PORT, with host names resolved, and registered
			// with the current UTC time.
			foreach (var node in args.Skip(1))
				manager.RegisterNode(NetUtility.GetEndPoint(node, true), DateTime.UtcNow);

			string line;
			var number = 0;
			// Each input line becomes a one-line comment numbered 1, 2, 3 and so on; the loop ends
			// at end of input.
			while ((line = Console.ReadLine()) != null)
				manager.Broadcast(null, article, new Comment(++number, DateTime.UtcNow, new[] { line }, new string[0], CommentType.None, null), true);

			// Main waits at most 15 seconds for shutdown to finish; the static Shutdown then runs
			// whether or not it did.
			manager.DisconnectAll(true);
			manager.ShutdownAsync();
			finished.WaitOne(TimeSpan.FromSeconds(15));
			PeerManager.Shutdown();
		}
	}
}

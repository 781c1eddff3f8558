/*
 * Accepts TCP connections on every IPv4 address at the port and passes each one to
 * HandshakeArgs.Run, forwarding OnEstablished. Preparation binds, start issues the first accept,
 * and each successful accept issues the next, so one accept is pending at a time. At shutdown,
 * closing the socket ends that accept, and completion is reported at once.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Asynchrony.Net.Sockets;
using Asynchrony.Workers;

namespace Ixrodor.Providers.P2P
{
	/// <summary>
	/// Accepts peers on the listening port and runs the server side of the handshake.
	/// </summary>
	class PeerListener : AsyncWorker.Simple
	{
		private readonly PeerManager manager;
		private readonly int port;
		private AsyncServerSocket server;
		/// <summary>
		/// Both counters only ever grow, using Interlocked, since accepts complete on pool threads.
		/// </summary>
		private int accepted = 0;
		private int established = 0;

		public event ConnectionHandler OnEstablished;

		public PeerListener(PeerManager manager, int port)
		{
			this.manager = manager;
			this.port = port;
		}

		public int ListeningPort
		{
			get { return this.port; }
		}

		public override string ToString()
		{
			return this.port.ToString();
		}

		protected override bool PrepareForOperation()
		{
			this.server = new AsyncServerSocket(new IPEndPoint(IPAddress.Any, this.port));
			this.server.Accepted = this.Accepted;
			return true;
		}

		protected override void RollbackPreparation()
		{
			// The server is still null when its constructor threw during preparation, for instance
			// on a port already in use.
			if (this.server != null)
				this.server.CloseAndDispose();
		}

		protected override void StartAsyncOperation()
		{
			this.server.AcceptAsync();
		}

		protected override bool InitiateShutdown()
		{
			this.server.CloseAndDispose();
			return false;
		}

		private void Accepted(AsyncServerSocket socket, SocketError result, AsyncStreamSocket client, object state)
		{
			// Any error ends the accepting, as closing the socket at shutdown does.
			if (result != SocketError.Success)
				return;
			Interlocked.Increment(ref this.accepted);
			// The next accept starts before this handshake, so other peers are taken while it
			// runs.
			socket.AcceptAsync();
			if (HandshakeArgs.Run(this.manager, client, true, this.OnEstablished))
				Interlocked.Increment(ref this.established);
		}

		public void ReportStatus(Dictionary<string, string> dict)
		{
			// Port 8000 with five accepts and three handshakes gives "8000 (5 accepted, 3
			// handshaken)".
			dict["p2p:listen"] = String.Format("{0} ({1} accepted, {2} handshaken)", this.port, this.accepted, this.established);
		}
	}
}

/*
 * Wraps one connected peer socket, pairing a reader worker that parses incoming transactions with
 * a writer worker that sends outgoing packets; both are registered as inner workers of the
 * session. PrepareForOperation first sends this node's listening port as a line of its own, which
 * the peer's reader expects before any packet. Incoming transactions come back through Respond,
 * which answers WHO, handles BYE and FIN itself and hands everything else to the manager. Outgoing
 * notifications pass through SendNotifyInternal to the writer, which a caller can optionally wait
 * on.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using Asynchrony.Net;
using Asynchrony.Net.Sockets;
using Asynchrony.Net.Sockets.IoCompletionPorts;
using Asynchrony.Threading;
using Asynchrony.Workers;
using libchronos;

namespace Ixrodor.Providers.P2P
{
	internal class PeerSession : AsyncWorker, ISession
	{
		/// <summary>
		/// These are static properties of the socket classes, so the values apply to every such
		/// socket in the process, not only to peer sessions.
		/// </summary>
		static PeerSession()
		{
			IocpClientSocket.AsyncConnectTimeout = 5000; // ソケットの接続が5秒経っても接続できなければ失敗。時間がかかりすぎなので。
			IocpStreamSocket.AsyncSendTimeout = 10000; // 送るデータはそもそも10秒以上はかからない。あまり可能性が低いので破棄する。
			IocpStreamSocket.AsyncReceiveTimeout = 2400000; // データがない状態が40分持続したら通信失敗。お互いが Keep Alive しているはずだがやむをえない。
			IocpStreamSocket.AsyncDisconnectTimeout = 10000; // 切断に10秒以上かかる優しくないノードはない事にする。
		}

		/// <summary>
		/// Shared by all sessions; Interlocked.Increment makes the first session id 1 and keeps ids
		/// unique across threads.
		/// </summary>
		static int sessionIdSeed;

		// For each session
		public long SessionId { get; private set; }
		public readonly bool PassiveConnection; // Client = false, Server = true.
		public readonly Version ProtocolVersion;
		public readonly Version ProgramVersion;
		public readonly Guid PeerId = Guid.Empty;
		internal int ListeningPort = -1;
		public IPEndPoint[] EntryPointList = new IPEndPoint[0];
		public ArticleKey[] Subscriptions = new ArticleKey[0];
		private readonly IPEndPoint remoteep;
		private readonly PeerManager manager;
		private readonly AsyncStreamSocket client;
		private readonly PeerSessionReader reader;
		private readonly PeerSessionWriter writer;
		/// <summary>
		/// Set when the peer sent BYE; at shutdown the writer reads it to decide whether to answer
		/// with FIN or BYE.
		/// </summary>
		internal bool receivedbye;

		public PeerSession(PeerManager manager, AsyncStreamSocket client,
			Version protocol, Version program, Guid peerId, bool servermode)
		{
			// AliveSessionCount counts constructed sessions until the finalizer runs, so it
			// includes sessions that are shut down but not yet collected; ActiveSessionCount
			// tracks only started ones.
			Interlocked.Increment(ref PeerManager.AliveSessionCount);

			this.SessionId = Interlocked.Increment(ref sessionIdSeed);
			this.PassiveConnection = servermode;
			this.ProtocolVersion = protocol;
			this.ProgramVersion = program;
			this.PeerId = peerId;
			this.remoteep = (IPEndPoint)client.RemoteEndPoint;
			this.manager = manager;
			this.client = client;
			this.reader = new PeerSessionReader(manager, this, client);
			this.writer = new PeerSessionWriter(manager, this, client);
			this.RegisterInnerWorker(this.reader);
			this.RegisterInnerWorker(this.writer);
		}

		~PeerSession()
		{
			Interlocked.Decrement(ref PeerManager.AliveSessionCount);
		}

		#region ぺえかぞ!>>> AsyncWorker Implementation

		protected override bool PrepareForOperation()
		{
			// For a listening port of 8080 this sends the bytes of "8080\r\n", synchronously,
			// before preparation reports success.
			byte[] v = Encoding.ASCII.GetBytes(manager.ListeningPort.ToString() + "\r\n");
			client.SendSynchronously(v, 0, v.Length, true);
			return true;
		}

		protected override void RollbackPreparation()
		{
			AsyncSocketExtensions.CloseAndDispose(client);
		}

		protected override void StartAsyncOperation()
		{
			Interlocked.Increment(ref PeerManager.ActiveSessionCount);
		}

		protected override bool InitiateShutdown()
		{
			return false;
		}

		protected override void CompleteShutdown()
		{
			AsyncSocketExtensions.Close(client);
		}

		/// <summary>
		/// Undoes the increment made in StartAsyncOperation and releases the socket.
		/// </summary>
		protected override void DestroyImmediately()
		{
			Interlocked.Decrement(ref PeerManager.ActiveSessionCount);
			client.Dispose();
		}

		#endregion

		/// <summary>
		/// Returns the remote endpoint text, which also becomes part of the reader and writer
		/// worker names.
		/// </summary>
		public override string ToString()
		{
			try
			{
				return this.remoteep.ToString();
			}
			catch
			{
				return "(N/A)";
			}
		}

		#region ぺえかぞ!>>> ISession Implementation

		public bool Passive { get { return this.PassiveConnection; } }

		Version ISession.ProtocolVersion { get { return this.ProtocolVersion; } }

		Version ISession.ProgramVersion { get { return this.ProgramVersion; } }

		Guid ISession.PeerId { get { return this.PeerId; } }

		public IPEndPoint RemoteEndPoint { get { return this.remoteep; } }

		/// <summary>
		/// 相手にrequestパケットを送り、送信完了を待たずに制御を戻します。
		/// </summary>
		/// <param name="cmd">送信する要求。</param>
		public void SendNotify(string cmd, params string[] args)
		{
			this.SendNotifyInternal(false, false, cmd, args);
		}

		public void SendNotify(string cmd, bool nodelay, params string[] args)
		{
			this.SendNotifyInternal(false, nodelay, cmd, args);
		}

		public void SendNotifySync(string cmd, params string[] args)
		{
			this.SendNotifyInternal(true, false, cmd, args);
		}

		/// <summary>
		/// 相手にrequestパケットを送り、送信完了を待たずに制御を戻します。
		/// </summary>
		/// <param name="command">送信する要求。</param>
		void ISession.SendAsync(string command, params string[] args)
		{
			this.SendNotify(command, args);
		}

		/// <summary>
		/// 相手から新しいトランザクションを受け取った時に呼ばれます。
		/// </summary>
		/// <param name="tr">受け取ったトランザクション。</param>
		internal void Respond(Transaction tr)
		{
			// Every received transaction is reported first, including WHO, BYE and FIN, which
			// never reach the manager.
			this.manager.FirePacketIncoming(this, tr);
			switch (tr.Command)
			{
				case "WHO":
					// Commandless
					this.SendNotify("IAM", Assembly.GetEntryAssembly().FullName);
					break;
				case "BYE":
				case "FIN":
					// CommandlessShutdown
					if (tr.Command == "BYE")
					{
						receivedbye = true;
					}
					// Only the receiving half is shut down; the writer still sends its BYE or FIN
					// reply during its own shutdown.
					client.Shutdown(SocketShutdown.Receive);
					this.manager.FireShutdownSession(this);
					this.manager.ProcessSessionBye(this);
					break;

				default:
					// Commandful
					this.manager.Respond(this, tr);
					return; // ここは通信継続

			}
		}
		#endregion

		#region ぺえかぞ!>>> Publlic methods

		/// <summary>
		/// Sends BOOST to the session passed in, not to this one; peers below
		/// Protocol.VersionToCrawl get the first value and all others get the second.
		/// </summary>
		public void BroadcastBoostingMessage(ISession updatedsession)
		{
			PeerSession refsession = (PeerSession)updatedsession;

			if (refsession.ProtocolVersion < Protocol.VersionToCrawl)
			{
				refsession.SendNotify("BOOST", "12.00");
			}
			else
			{
				refsession.SendNotify("BOOST", "60.00");
			}
		}

		#endregion

		#region Comment Center

		void SendNotifyInternal(bool sync, bool nodelay, string cmd, string[] args)
		{
			// Each outgoing notification is reported as a Transaction before encoding; a Packet
			// passed straight to SendNotify(Packet) is not reported.
			this.manager.FirePacketOutgoing(this, new Transaction(cmd, args));
			var packetdata = PeerSessionWriter.CreatePacketData(cmd, args);
			// Only synchronous sends get a wait handle, which the writer sets once it has handled
			// the packet.
			var handle = sync ? Chronos.CreateManualResetEvent(false) : null;
			var packet = new Packet(packetdata, nodelay ? PacketFlags.NoDelay : PacketFlags.None, handle);
			this.SendNotify(packet);
		}

		public void SendNotify(Packet packet)
		{
			if (packet.Signal == null)
			{
				writer.ProcessAsync(packet);
				return;
			}
			else
			{
				try
				{
					writer.ProcessAsync(packet);
					// The writer sets the signal in a finally block even when the send fails, so
					// returning here means the packet was processed, not that it was delivered.
					// With no signal after 10 seconds a TimeoutException is thrown, and the handle
					// is released either way.
					if (!packet.Signal.WaitOne(TimeSpan.FromSeconds(10)))
					{
						throw new TimeoutException("Synchronous Notification Failed");
					}
				}
				finally
				{
					packet.Signal.Close();
					packet.Signal.Dispose();
				}
			}
		}

		#endregion
	}
}

/*
 * Registers this node's endpoints so peers can reach it. On start, it adds each IPv4 address of
 * every interface that is up, paired with the listening port. A single background thread shared by
 * all instances then periodically asks the server to register each started instance and adds the
 * address the server returns. Instances join the shared list in StartAsyncOperation and leave it
 * on shutdown or destruction.
 */
using Asynchrony.Net;
using Asynchrony.Workers;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using libchronos;
using libcommon;
using libnet;

namespace Ixrodor.Providers.P2P
{
	class PeerPublish : AsyncWorker
	{
		/// <summary>
		/// Created and started on the first access to Value, which PrepareForOperation makes; the
		/// thread-safety mode ensures only one publishing thread exists however many instances
		/// prepare at once.
		/// </summary>
		static readonly Lazy<Thread> publisher = new Lazy<Thread>(
			() => { var t = Chronos.CreateThread(DoPublish); t.Start(); return t; },
			LazyThreadSafetyMode.ExecutionAndPublication);

		static readonly EventWaitHandle signal = new EventWaitHandle(false, EventResetMode.AutoReset);
		static readonly List<PeerPublish> nodes = new List<PeerPublish>();

		readonly PeerManager manager;
		readonly EntryPointManager entrypoint;

		readonly int ListeningPort;

		static void DoPublish()
		{
			Thread.CurrentThread.Name = "P2P:DoPublish";
			Thread.CurrentThread.IsBackground = true;
			while (true)
			{
				// Wakes when a newly started node calls Set, or after 15 minutes at most; the
				// event resets automatically, so several Sets before this wait produce a single
				// pass.
				signal.WaitOne(TimeSpan.FromMinutes(15));
				try
				{
					Thread.Sleep(1000);
					PublishAllNodes();
				}
				catch (Exception) { }
			}
		}

		static void PublishAllNodes()
		{
			foreach (var node in nodes.ToArrayLocked())
			{
				try
				{
					node.PublishNode();
				}
				catch (Exception) { }
			}
		}

		public PeerPublish(PeerManager manager, EntryPointManager epm, int port)
		{
			if (port <= 0)
			{
				throw new ArgumentException();
			}
			this.manager = manager;
			this.entrypoint = epm;
			this.ListeningPort = port;
		}

		protected override bool PrepareForOperation()
		{
			// A publishing thread that is no longer alive makes preparation fail, before any
			// entrypoint is registered.
			if (!publisher.Value.IsAlive)
			{
				return false;
			}
			foreach (var intf in NetworkInterface.GetAllNetworkInterfaces())
			{
				try
				{
					if (intf.OperationalStatus != OperationalStatus.Up)
					{
						continue; // ケーブルが挿してないNICやWi-Fiが締られているインターフェース etc
					}
					foreach (var addr in intf.GetIPProperties().UnicastAddresses)
					{
						if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
						{
							IPEndPoint epaddr = new IPEndPoint(addr.Address, ListeningPort);
							entrypoint.RegisterEntrypoint(epaddr);
						}
					}
				}
				catch { }
			}
			return true;
		}

		protected override void RollbackPreparation()
		{
		}

		protected override void StartAsyncOperation()
		{
			lock (nodes)
			{
				nodes.Add(this);
			}
			signal.Set();
		}

		protected override bool InitiateShutdown()
		{
			lock (nodes)
			{
				nodes.Remove(this);
			}
			return false;
		}

		protected override void CompleteShutdown()
		{
		}

		protected override void DestroyImmediately()
		{
			lock (nodes)
			{
				nodes.Remove(this);
			}
		}

		bool PublishNode()
		{
			// A null reply leaves the entrypoints unchanged; otherwise the reply must parse as an
			// IP address, and a parse exception ends up in the catch inside PublishAllNodes.
			string addr = NetUtility.QueryOfficialServer("p2p.php", true,
				"command=register",
				"password=" + PeerManager.ServerPassword,
				"category=" + manager.Category,
				"port=" + ListeningPort);
			if (addr == null)
			{
				return false;
			}
			var epaddr = new IPEndPoint(IPAddress.Parse(addr), ListeningPort);
			entrypoint.RegisterEntrypoint(epaddr);
			return true;
		}
	}
}

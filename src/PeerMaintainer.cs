/*
 * Starts outgoing connections on the thread pool, at most one at a time per endpoint, and records
 * in each node's Failed flag whether its last attempt failed. The connecting set is checked and
 * filled under one lock and emptied in Connect's finally, so every attempt that starts releases
 * its endpoint. Rounds run every minute, skip failed nodes, and report that no peer was found when
 * none started and no session exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Asynchrony.Net.Sockets;
using Asynchrony.Threading.Actors;

namespace Ixrodor.Providers.P2P
{
	/// <summary>
	/// Holds the known nodes and connects to those that no session reaches yet and that are not
	/// our own entry points: a node registered is tried at once, the rest each round.
	/// </summary>
	class PeerMaintainer : Maintainer
	{
		private readonly PeerManager manager;
		private readonly PeerCollection collection;
		private readonly EntryPointManager entrypoint;
		private readonly Dictionary<IPEndPoint, NodeInfo> nodes = new Dictionary<IPEndPoint, NodeInfo>();
		private readonly HashSet<IPEndPoint> connecting = new HashSet<IPEndPoint>();

		public event ConnectionHandler OnEstablished;

		public PeerMaintainer(PeerManager manager, PeerCollection collection, EntryPointManager entrypoint)
		{
			this.manager = manager;
			this.collection = collection;
			this.entrypoint = entrypoint;
			this.WorkerName = "P2P:MNTN:" + manager;
		}

		/// <summary>
		/// A node already known keeps the newest UpdatedTime.
		/// </summary>
		public void RegisterNode(NodeInfo node)
		{
			lock (this.nodes)
			{
				NodeInfo known;
				// If a node is known with time T, a node dated T or earlier is dropped without a
				// connect; one dated later replaces it and is tried at once.
				if (this.nodes.TryGetValue(node.EndPoint, out known) && known.UpdatedTime >= node.UpdatedTime)
					return;
				this.nodes[node.EndPoint] = node;
			}
			this.TryConnect(node);
		}

		public NodeInfo[] GetCachedNodeInfo()
		{
			lock (this.nodes)
				return this.nodes.Values.Where(node => !node.Failed).ToArray();
		}

		protected override TimeSpan? Maintain()
		{
			// Counts only attempts actually started; endpoints already reached or still connecting
			// give false.
			var tried = this.GetCachedNodeInfo().Count(this.TryConnect);
			if (tried == 0 && this.collection.Count == 0)
				this.manager.FirePeerNotFound(this.manager.Category);
			return TimeSpan.FromMinutes(1);
		}

		private bool TryConnect(NodeInfo node)
		{
			lock (this.connecting)
			{
				if (this.IsReached(node.EndPoint) || !this.connecting.Add(node.EndPoint))
					return false;
			}
			Task.Run(() => this.Connect(node));
			return true;
		}

		private bool IsReached(IPEndPoint endpoint)
		{
			return this.entrypoint.GetEntryPoints(endpoint.Address).Contains(endpoint)
				|| this.collection.GetCollection().Any(
					session => session.RemoteEndPoint.Equals(endpoint) || session.EntryPointList.Contains(endpoint));
		}

		private void Connect(NodeInfo node)
		{
			try
			{
				AsyncStreamSocket socket;
				try
				{
					socket = AsyncStreamSocket.Connect(node.EndPoint);
				}
				catch (Exception e)
				{
					// The return still passes through finally, which frees the endpoint for later
					// attempts.
					node.Failed = true;
					this.manager.FireHandshakeFailed(node.EndPoint, HandshakePhase.EstablishConnection, e.Message);
					return;
				}
				// A true result from HandshakeArgs.Run clears an earlier failure, so the node
				// rejoins later rounds.
				node.Failed = !HandshakeArgs.Run(this.manager, socket, false, this.OnEstablished);
			}
			finally
			{
				lock (this.connecting)
					this.connecting.Remove(node.EndPoint);
			}
		}

		public void ReportStatus(Dictionary<string, string> dict)
		{
			lock (this.nodes)
			{
				dict["p2p:nodes"] = this.nodes.Count.ToString();
				// Failed nodes are counted here, though GetCachedNodeInfo leaves them out.
				dict["p2p:failed"] = this.nodes.Values.Count(node => node.Failed).ToString();
			}
		}
	}
}

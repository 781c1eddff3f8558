/*
 * PeerManager runs one board's peer-to-peer node. Its constructor builds a session collection, a
 * maintainer and an advertiser that share one entry-point store. When a port is given, it also
 * builds a publisher, a listener and a conductor, and it registers each part as an inner worker.
 * Connections finished by the listener (inbound, server mode) or the maintainer (outbound) become
 * PeerSessions held in the collection. Respond dispatches each incoming transaction by command
 * name, updating entry points, nodes and subscriptions or firing base-class events. Broadcast,
 * query, subscribe and product calls are forwarded to the collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.ComponentModel;
using libcommon;
using libnet;

namespace Ixrodor.Providers.P2P
{
	#region [public class PeerManager]
	public class PeerManager : PeerManagerBase
	{
		public static int AliveSessionCount = 0;
		public static int ActiveSessionCount = 0;

		/// <summary>
		/// This is static, so one associate tag gets product relays limited for one minute across all
		/// boards.
		/// </summary>
		private static readonly CacheList<string> AdvUserCache =
			new CacheList<string>(TimeSpan.FromMinutes(1), "ADVUSER");
		/// <summary>
		/// Splits the multi-line name and mail fields of BROADCAST using the host's
		/// Environment.NewLine as the separator.
		/// </summary>
		private static readonly string[] SEPARATER_NEW =
			new string[] { Environment.NewLine };

		public readonly Guid PeerId = Guid.Empty;

		public static string ServerPassword;
		public readonly Service Service;
		public readonly BoardKey BoardKey;

		/// <summary>
		/// listener, publish and conductor stay null when the constructor gets no port, so the code
		/// checks listener and conductor for null before using them.
		/// </summary>
		private readonly PeerListener listener;
		private readonly PeerPublish publish;
		private readonly PeerConductor conductor;
		private readonly PeerMaintainer maintainer;
		private readonly PeerAdvertiser advertiser;
		private readonly PeerCollection collection;
		/// <summary>
		/// One store shared with the maintainer, advertiser and publisher: FEEDBACK from passive
		/// sessions fills it, and InitiateEstablishedSession reads it.
		/// </summary>
		private readonly EntryPointManager entrypoint = new EntryPointManager();

		/// <summary>
		/// Built with a three-minute span per instance; Respond returns early on a PRODUCTADV whose
		/// id Add refuses, so a repeated advertisement is neither relayed nor reported.
		/// </summary>
		private readonly CacheList<string> productCache =
			new CacheList<string>(TimeSpan.FromMinutes(3), "PRODUCT");

		// performance counters
		private int perf_recv_broadcast = 0;
		/// <summary>
		/// Incremented with Interlocked in Respond; SUBSCRIBE, DELAY, PRODUCTADV and CONFIGURE are
		/// not counted, and perf_recv_other counts only commands no directive handler takes.
		/// </summary>
		private int perf_recv_advertise = 0;
		private int perf_recv_introduce = 0;
		private int perf_recv_entrypoint = 0;
		private int perf_recv_feedback = 0;
		private int perf_recv_other = 0;

		public string Category { get { return this.BoardKey.Name; } }

		/// <summary>
		/// Returns -1 when the manager was built without a port and so has no listener.
		/// </summary>
		public int ListeningPort
		{
			get
			{
				if (this.listener != null)
					return this.listener.ListeningPort;
				else
					return -1;
			}
		}

		public int SessionCount
		{
			get { return this.collection.Count; }
		}

		public IPEndPoint[] GetRemoteEndPoints()
		{
			return this.collection.GetCollection().Select(
				session => session.RemoteEndPoint
			).ToArray();
		}

		public override string ToString()
		{
			return String.Format("p2p[{0}]", this.listener);
		}

		/// <summary>
		/// With a null port the node only dials out: no listener, publisher or conductor exists,
		/// and ListeningPort reports -1.
		/// </summary>
		public PeerManager(Guid peerId, Service service, BoardKey boardKey, int? port)
		{
			this.PeerId = peerId;
			this.Service = service;
			this.BoardKey = boardKey;

			this.collection = new PeerCollection(this);
			this.maintainer = new PeerMaintainer(this, this.collection, this.entrypoint);
			this.advertiser = new PeerAdvertiser(this, this.collection, this.maintainer, this.entrypoint);

			this.maintainer.OnEstablished += maintainer_OnEstablished;

			this.RegisterInnerWorker(this.collection);
			this.RegisterInnerWorker(this.maintainer);
			this.RegisterInnerWorker(this.advertiser);

			if (port.HasValue)
			{
				this.publish = new PeerPublish(this, this.entrypoint, port.Value);
				this.listener = new PeerListener(this, port.Value);
				this.conductor = new PeerConductor(this);

				this.listener.OnEstablished += listener_OnEstablished;

				this.RegisterInnerWorker(this.publish);
				this.RegisterInnerWorker(this.listener);
				this.RegisterInnerWorker(this.conductor);
			}
		}

		protected override void DestroyImmediately()
		{
			this.productCache.Dispose();
		}

		/// <summary>
		/// Static because AdvUserCache is shared by all instances, so it is disposed once for the
		/// process; DestroyImmediately disposes only the per-instance productCache.
		/// </summary>
		public static void Shutdown()
		{
			Utility.DisposeWithoutException(AdvUserCache);
		}

		public void RegisterNode(IPEndPoint ep, DateTime time)
		{
			NodeInfo node = new NodeInfo(ep, time);
			this.maintainer.RegisterNode(node);
		}

		/// <summary>
		/// Handles outbound connections (servermode false). EstablishSessionWith already swallows
		/// errors from collection.Add, so this catch sees failures from the PeerSession constructor
		/// or the completion event.
		/// </summary>
		private void maintainer_OnEstablished(Asynchrony.Net.Sockets.AsyncStreamSocket connection, Version protocol, Version program, Guid peerId)
		{
			try
			{
				EstablishSessionWith(connection, protocol, program, peerId, false);
			}
			catch (Exception e)
			{
				Console.WriteLine("maintainer_OnEstablished failed: {0}", e.Message);
				this.FireHandshakeFailed(connection.RemoteEndPoint, HandshakePhase.EstablishSession, null);
			}
		}

		/// <summary>
		/// Handles inbound connections (servermode true). The remote end point is read before the
		/// try so the log and the failure event still have it if the session setup throws.
		/// </summary>
		private void listener_OnEstablished(Asynchrony.Net.Sockets.AsyncStreamSocket connection, Version protocol, Version program, Guid peerId)
		{
			EndPoint remote = connection.RemoteEndPoint;
			try
			{
				// Only a session the collection accepted is sent the boosting message.
				PeerSession session =
					EstablishSessionWith(connection, protocol, program, peerId, true);
				if (session != null)
					session.BroadcastBoostingMessage(session);
			}
			catch (Exception e)
			{
				Console.WriteLine("listener_OnEstablished error: {0} ({1} / {2})", remote, protocol, program);
				Console.WriteLine("PeerId: {0}", peerId);
				Console.WriteLine(e);
				this.FireHandshakeFailed(remote, HandshakePhase.EstablishSession, null);
			}
		}

		/// <summary>
		/// Fires HandshakeCompleted before the session is added, so a session that the collection
		/// rejects, or whose Add throws, is still reported as completed; the method then returns
		/// null.
		/// </summary>
		private PeerSession EstablishSessionWith(
			Asynchrony.Net.Sockets.AsyncStreamSocket client,
			Version protocol, Version program, Guid peerId, bool servermode)
		{
			PeerSession session = new PeerSession(this, client, protocol, program, peerId, servermode);
			this.FireHandshakeCompleted(client.RemoteEndPoint, protocol, program);
			try
			{
				if (this.collection.Add(session))
					return session;
			}
			catch (Exception)
			{
			}
			return null;
		}

		/// <summary>
		/// Sends the entry points known for the peer's address, then a FEEDBACK carrying the peer's
		/// end point as seen from here. If either send throws, the session is shut down
		/// asynchronously and any error from that is ignored.
		/// </summary>
		internal void InitiateEstablishedSession(PeerSession session)
		{
			try
			{
				String[] entrypointList = 
					this.entrypoint.GetEntryPoints(session.RemoteEndPoint.Address).Select(
						e => NetUtility.Serialize(e)
				).ToArray();
				session.SendNotifySync("ENTRYPOINT", entrypointList);

				session.SendNotifySync("FEEDBACK", new string[] {
					NetUtility.Serialize(session.RemoteEndPoint),
				});
			}
			catch
			{
				try
				{
					session.ShutdownAsync();
				}
				catch (Exception)
				{
				}
			}
		}

		internal void ProcessSessionBye(PeerSession session)
		{
			this.collection.RemoveAndShutdown(session);
		}

		/// <summary>
		/// Lowest program version that IsRightSource accepts.
		/// </summary>
		static Version ProgVer_5_9_3 = new Version(5, 9, 6488, 23111);

		/// <summary>
		/// Accepts a source only when it meets both minimums. For example, protocol 1.12 fails the
		/// VersionToCrawl (1.13) check even if its program version is high enough.
		/// </summary>
		private static bool IsRightSource(PeerSession session)
		{
			if (session.ProtocolVersion < Protocol.VersionToCrawl)
				return false;
			if (session.ProgramVersion < ProgVer_5_9_3)
				return false;
			return true;
		}

		internal void Respond(PeerSession session, Transaction tr)
		{
			switch (tr.Command.ToUpper())
			{
				case "BROADCAST":
					Interlocked.Increment(ref this.perf_recv_broadcast);
					// Fields are article key, comment id, time, name lines, mail lines and an
					// optional sixth server time; a message with fewer than five fields is
					// ignored.
					if (IsRightSource(session) && tr.RequestData.Length >= 5)
					{
						ArticleKey articleKey = ArticleKey.Parse(tr.RequestData[0]);
						int id;
						if (!int.TryParse(tr.RequestData[1], out id))
							break;
						// Unlike the id, a malformed time is not skipped: ParseExact throws out of
						// Respond.
						DateTime time = InvariantDateTime.ParseExact(tr.RequestData[2], "yyyy/MM/dd HH:mm:ss.FFF", System.Globalization.DateTimeStyles.None);

						String[] nameArray = tr.RequestData[3].Split(SEPARATER_NEW, StringSplitOptions.None);
						String[] mailArray = tr.RequestData[4].Split(SEPARATER_NEW, StringSplitOptions.None);
						CommentType commenttype = this.Service.CheckCommentType(id, nameArray, mailArray);

						// The parsed time has no kind, so it is marked as UTC explicitly.
						time = DateTime.SpecifyKind(time, DateTimeKind.Utc);

						// Every comment received by relay gets the Boosting flag on top of the
						// flags returned by CheckCommentType.
						commenttype = (commenttype | CommentType.Boosting);

						DateTime? serverTime = null;
						// Server time is read only from peers at VersionToServerTime (1.17) or
						// later that send a non-empty sixth field.
						if (session.ProtocolVersion >= Protocol.VersionToServerTime
							&& tr.RequestData.Length >= 6
							&& !String.IsNullOrEmpty(tr.RequestData[5]))
						{
							serverTime = InvariantDateTime.TryParseExact(
								tr.RequestData[5],
								"yyyy/MM/dd HH:mm:ss.FFF"
							);
						}

						Comment comment = new Comment(id, time, nameArray, mailArray, commenttype, serverTime);

						this.FireReceiveMessage(session, articleKey, comment);
					}
					break;

				case "ADVERTISE":
					Interlocked.Increment(ref this.perf_recv_advertise);
					foreach (string item in tr.RequestData)
					{
						this.maintainer.RegisterNode(NodeInfo.Parse(item));
					}
					break;

				case "INTRODUCE":
					Interlocked.Increment(ref this.perf_recv_introduce);
					this.advertiser.AdvertiseNodeInfo(session);
					break;

				case "ENTRYPOINT":
					Interlocked.Increment(ref this.perf_recv_entrypoint);
					// Replaces the session's list; entries for which GetEndPoint returns null are
					// dropped.
					session.EntryPointList =
						tr.RequestData.Select(
							e => NetUtility.GetEndPoint(e, false)
						).Where(
							e => e != null
						).ToArray();
					break;

				case "FEEDBACK":
					Interlocked.Increment(ref this.perf_recv_feedback);
					// Only a passive session's report of our address is stored as an entry point.
					if (session.Passive && tr.RequestData.Length >= 1)
					{
						this.entrypoint.RegisterEntrypoint(
							NetUtility.GetEndPoint(tr.RequestData[0], false)
						);
					}
					break;

				case "SUBSCRIBE":
					// Keys are parsed even when there is no conductor; they are then discarded.
					ArticleKey[] subscriptions = tr.RequestData.Select(
						url => ArticleKey.Parse(url)
					).ToArray();
					if (this.conductor != null)
						this.conductor.UpdateSubscriptions(session, subscriptions);
					break;

				case "DELAY":
					// DELAY needs an article key and a number of seconds. The number is parsed
					// with the invariant culture, as PeerCrawler writes it.
					if (tr.RequestData.Length < 2)
						break;
					ArticleKey e_url = ArticleKey.Parse(tr.RequestData[0]);
					double delay;
					if (!double.TryParse(tr.RequestData[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out delay))
						break;
					this.FireDelayFeedback(e_url, TimeSpan.FromSeconds(delay));
					break;

				case "PRODUCTADV":
					if (tr.RequestData.Length < 8)
						break;
					String advId = tr.RequestData[0];
					String idType = tr.RequestData[1];
					String productId = tr.RequestData[2];
					String associateTag = tr.RequestData[3];
					String nodeAssociateTag = tr.RequestData[4];
					// The comma-separated fifth field becomes article keys on this manager's
					// board.
					ArticleKey[] bindings = tr.RequestData[5].Split(new char[]{','}).Select(
						value => new ArticleKey(this.BoardKey, value)
					).ToArray();
					String screenName = tr.RequestData[6].Trim();
					String userComment = tr.RequestData[7].Trim();

					// Uses return, not break, so a duplicate id also skips FireAdvertiseProduct.
					if (!this.productCache.Add(advId))
						return;

					int delivery = 0;
					// An empty associate tag is always relayed. Otherwise an associate tag is
					// relayed at most once per minute.
					if (String.IsNullOrEmpty(associateTag) || AdvUserCache.Add(associateTag, false))
					{
						// The count is reduced by one and floored at zero: 3 becomes 2, and 0
						// stays 0. A throttled tag skips relaying, so the event reports a delivery
						// of 0.
						delivery = this.collection.AdvertiseProduct(advId, idType, productId, associateTag, screenName, userComment, bindings, null);
						if (delivery > 0)
							delivery--;
					}
					this.FireAdvertiseProduct(session, idType, productId, associateTag, screenName, userComment, nodeAssociateTag, bindings, delivery);
					break;

				case "CONFIGURE":
					break;

				default:
					// Unknown commands go to directive handlers first; a command is counted and
					// logged only if no handler claims it.
					if (!this.FireReceiveDirective(session, tr))
					{
						Interlocked.Increment(ref this.perf_recv_other);
						Console.Error.WriteLine("Unknown command: {0}", tr.Command);
					}
					break;
			}
		}

		public void Broadcast(object sender, ArticleKey articleKey, Comment comment, bool nodelay)
		{
			this.collection.Broadcast(sender, articleKey, comment, nodelay);

			// Reports the delay as ServerTime minus Time; a server time 2.5 s after the comment
			// time gives the conductor 2.5 s.
			if (this.conductor != null && comment.ServerTime.HasValue)
			{
				this.conductor.NotifyDelay(articleKey, comment.ServerTime.Value - comment.Time);
			}
		}

		public void BroadcastQuery(string qid, string command, params string[] args)
		{
			this.collection.GlobalQuery(qid, command, args);
		}

		public void Subscribe(ArticleKey[] subscriptions)
		{
			this.collection.Subscribe(subscriptions);
		}

		public int AdvertiseProduct(string idType, string productId, string associateTag, string screenName, string comment, ArticleKey[] bindingArticles)
		{
			// A fresh id per call lets peers that receive relayed copies drop duplicates through
			// their productCache.
			String messageId = Guid.NewGuid().ToString();
			return this.collection.AdvertiseProduct(messageId, idType, productId, associateTag, screenName, comment, bindingArticles, null);
		}

		public void ReportStatus(Dictionary<string, string> dict)
		{
			// Keys run p2p:node#1, #2 and so on in collection order; P marks a passive connection
			// and A an active one.
			int i = 1;
			foreach (PeerSession s in this.collection.GetCollection())
			{
				dict["p2p:node#" + i++] = string.Format(
					"{0} {1}/{2} ({3})",
					s,
					s.ProtocolVersion, s.ProgramVersion,
					s.PassiveConnection ? "P" : "A"
				);
			}
			if (this.listener != null)
				this.listener.ReportStatus(dict);
			if (this.conductor != null)
				this.conductor.ReportStatus(dict);
			if (this.maintainer != null)
				this.maintainer.ReportStatus(dict);
		}

		public void DisconnectAll(bool shutoutAnyMore)
		{
			// When shutoutAnyMore is set, the listener is stopped before sessions are closed, so
			// no new inbound session is accepted during the sweep.
			if (shutoutAnyMore && this.listener != null)
				this.listener.ShutdownAsync();
			foreach (PeerSession s in this.collection.GetCollection())
			{
				s.ShutdownAsync();
			}
		}
	}
	#endregion
}

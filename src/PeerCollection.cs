/*
 * Holds the live peer sessions and sends notices to them. Registration and unregistration raise
 * PeerManager events, and a newly registered session is then initiated. ForEachSession runs a
 * callback over sessions at or above a protocol version and counts them. Broadcast, Subscribe,
 * AdvertiseProduct and GlobalQuery are built on this pattern, with their own exclusion rules. Each
 * pass reads a fresh array from GetCollection.
 */
using System;
using System.Configuration;
using System.Net.Sockets;
using Asynchrony.Net.Sockets;
using Asynchrony.Threading;
using Asynchrony.Workers;
using libcommon;
using System.Linq;

namespace Ixrodor.Providers.P2P {
    class PeerCollection : AsyncCollection<PeerSession> {
        private readonly PeerManager manager;
        /// <summary>
        /// Static and read once from application settings. It is sent as an extra field in every
        /// PRODUCTADV notice and is null when the key is missing.
        /// </summary>
        public static string NodeAssociateTag = ConfigurationManager.AppSettings["AmazonAssociateTag"];

        public PeerCollection(PeerManager manager) {
            this.manager = manager;
        }

        protected override void OnItemRegistered(PeerSession item) {
            base.OnItemRegistered(item);
            // The established event fires before InitiateEstablishedSession, so listeners see the
            // session before anything is sent on it.
            manager.FireDidEstablishSession(item);
            manager.InitiateEstablishedSession(item);
        }

        protected override void OnItemUnregistered(PeerSession item) {
            base.OnItemUnregistered(item);
            manager.FireDisconnectedSession(item);
        }

        public int Count {
            // Builds the collection array on each read, so the value is only a snapshot.
            get { return GetCollection().Length; }
        }

        public bool Add(PeerSession session) {
            return PrepareAndAddItem(session);
        }

        public bool RemoveAndShutdown(PeerSession session) {
            return RemoveAndShutdownItem(session);
        }

        public int ForEachSession(Version minimumVersion, Func<PeerSession, bool> predicator) {
            var requiredCount = 0;

            var sessions = GetCollection();
            if (sessions.Length == 0) {
                return 0;
            }

            // A session is counted before its callback runs. It stays counted when the callback
            // throws, which is logged and skipped, and also when the callback returns false and
            // stops the loop. For example, with sessions at versions 1, 3 and 3, a minimum of 2
            // and a callback that returns false on the first match, the count is 1.
            foreach (var session in sessions) {
                if (session.ProtocolVersion < minimumVersion) {
                    continue;
                }

                requiredCount++;

                try {
                    if (!predicator(session)) {
                        break;
                    }
                }
                catch (Exception ex) {
                    Console.Error.WriteLine("Predicator Failed: {0}", session);
                    Console.Error.WriteLine(ex.ToString());
                }
            }

            return requiredCount;
        }

        public void Broadcast(object sender, ArticleKey articleKey, Comment comment, bool nodelay) {
            // Local times are rejected so that the formatted timestamps sent to peers are always
            // UTC.
            if (comment.Time.Kind != DateTimeKind.Utc) {
                throw new ArgumentException("comment.Time.Kind is not UTC", "comment");
            }
            var url = articleKey.ToString();
            var number = comment.Number.ToString();
            var time = comment.Time.ToInvariantString("yyyy/MM/dd HH:mm:ss.FFF");
            var body = string.Join(Environment.NewLine, comment.Body);
            var data = string.Join(Environment.NewLine, comment.Data);
            var serverTime = comment.ServerTime.ToInvariantString("yyyy/MM/dd HH:mm:ss.FFF");

            // The packet data is built once and shared by all sessions. Unlike the other sends,
            // Broadcast does not filter by protocol version.
            var packetData = PeerSessionWriter.CreatePacketData("BROADCAST", url, number, time, body, data, serverTime);

            var packet = new Packet(packetData, nodelay ? PacketFlags.NoDelay : PacketFlags.None, null);

            foreach (var session in GetCollection()) {
                // The session the comment came from is skipped, so it does not receive its own
                // broadcast back.
                if (session == sender) {
                    continue;
                }

                session.SendNotify(packet);
            }
        }

        public void Subscribe(ArticleKey[] subscriptions) {
            var list = subscriptions.Select(item => item.ToString()).ToArray();

            ForEachSession(Protocol.MinimumVersion, (session) => {
                // Only non-passive sessions receive SUBSCRIBE. PeerConductor handles subscriptions
                // only for passive ones.
                if (!session.Passive) {
                    session.SendNotify("SUBSCRIBE", list);
                }
                return true;
            });
        }

        public int AdvertiseProduct(string advId, string idType, string productId, string associateTag, string screenName, string comment, ArticleKey[] bindingArticles, ISession transferringSession) {
            var bindings = string.Join(",", bindingArticles.Select(key=>key.Name).ToArray());

            // The returned count still includes the transferring session. Its callback returns
            // true after being counted, without sending anything.
            return ForEachSession(Protocol.VersionToAdvertiseProduct, (session) => {
                if (session == transferringSession) {
                    return true;
                }

                session.SendNotify("PRODUCTADV", advId, idType, productId, associateTag, NodeAssociateTag, bindings, screenName, comment);

                return true;
            });
        }

        public void GlobalQuery(string qid, string command, string[] args) {
            // The notice arguments are the query id, then the command, then the caller's arguments
            // in order.
            var cmdline = new[] { qid, command }.Concat(args).ToArray();

            ForEachSession(Protocol.VersionToQuery, (session) => {
                session.SendNotify("QUERY", cmdline);
                return true;
            });
        }
    }
}

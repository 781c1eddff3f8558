/*
 * Every three minutes, sends each session that meets Protocol.MinimumVersion an ADVERTISE notice.
 * The notice lists the registered entry points and cached nodes that the session's remote address
 * can connect to.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Asynchrony.Net.Sockets;
using Asynchrony.Threading;
using Asynchrony.Threading.Actors;
using libnet;
using System.Linq;

namespace Ixrodor.Providers.P2P {
    using AsyncSocket = Asynchrony.Net.Sockets.AsyncSocket;

    class PeerAdvertiser : Maintainer {
        readonly PeerCollection collection;
        readonly PeerMaintainer maintainer;
        readonly EntryPointManager entrypoint;
        public PeerAdvertiser(PeerManager manager, PeerCollection collection, PeerMaintainer maintainer, EntryPointManager entrypoint) {
            this.collection = collection;
            this.maintainer = maintainer;
            this.entrypoint = entrypoint;
            this.WorkerName = "P2P:ADVT:" + manager;
        }

        protected override TimeSpan? Maintain() {
            // The callback always returns true, so ForEachSession visits every qualifying session.
            collection.ForEachSession(Protocol.MinimumVersion, (peer) => {
                AdvertiseNodeInfo(peer);
                return true;
            });
            return TimeSpan.FromMinutes(3);
        }

        public void AdvertiseNodeInfo(PeerSession session) {
            var targets = GetNodeInfoToAdvertise(session.RemoteEndPoint.Address);
            // The entry points were already filtered for this address, but cached nodes were not.
            // The check is repeated here on all targets, and Distinct drops duplicate serialized
            // strings.
            var names   = targets
                .Where(e => NetUtility.AreConnectable(e.EndPoint.Address, session.RemoteEndPoint.Address))
                .Select(e => e.Serialize(session))
                .Distinct()
                .ToArray()
                ;

            // Nothing is sent when no target qualifies, so peers never receive an empty ADVERTISE.
            if (names.Length == 0) {
                return;
            }

            session.SendNotify("ADVERTISE", names);
        }

        NodeInfo[] GetNodeInfoToAdvertise(IPAddress address) {
            return entrypoint.GetEntryPoints(address)
                .Select(e => new NodeInfo(e))
                .Concat(maintainer.GetCachedNodeInfo())
                .ToArray();
        }
    }
}

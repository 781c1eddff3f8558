/*
 * Describes a known node by endpoint and last-update time in UTC, and converts it to and from text
 * of the form endpoint%time. Equality and hashing use the endpoint alone. Ordering puts the most
 * recently updated entries first.
 */
using System;
using System.Net;
using System.Net.Sockets;
using libcommon;
using libchronos;
using libnet;

namespace Ixrodor.Providers.P2P {
    class NodeInfo : IEquatable<NodeInfo>, IComparable<NodeInfo> {
        public readonly IPEndPoint EndPoint;
        public DateTime UpdatedTime;
        public bool Failed;

        public NodeInfo(IPEndPoint endpoint, DateTime time) {
            if (endpoint == null) {
                throw new ArgumentNullException();
            }

            // Only UTC times are accepted. This keeps Serialize free of zone conversion, while
            // ToString converts to local time for display.
            if (time.Kind != DateTimeKind.Utc) {
                throw new ArgumentException();
            }

            EndPoint = endpoint;
            UpdatedTime = time;
        }

        /// <summary>
        /// Without a given time the entry is stamped with the current UTC time from Chronos.
        /// </summary>
        public NodeInfo(IPEndPoint endpoint) {
            if (endpoint == null) {
                throw new ArgumentNullException();
            }

            EndPoint = endpoint;
            UpdatedTime = Chronos.UtcNow;
        }

        public bool Equals(NodeInfo other) {
            // UpdatedTime and Failed are ignored. Two entries for the same endpoint with different
            // times are equal.
            return EndPoint.Equals(other.EndPoint);
        }

        public override bool Equals(object obj) {
            if (!(obj is NodeInfo)) {
                return false;
            }

            return Equals((NodeInfo)obj);
        }

        public override int GetHashCode() {
            return EndPoint.GetHashCode();
        }

        public override string ToString() {
            return NetUtility.Serialize(EndPoint) + "%" + Utility.Serialize(UpdatedTime.ToLocalTime());
        }

        public string Serialize(PeerSession session) {
            return NetUtility.Serialize(EndPoint) + "%" + Utility.Serialize(UpdatedTime);
        }

        public int CompareTo(NodeInfo other) {
            // Negative when this entry is newer, zero when equal and positive when older, so the
            // newest sort first.
            return other.UpdatedTime.CompareTo(UpdatedTime);
        }

        /// <summary>
        /// The text is split at the last '%'. In "host:port%time" the part before it is the
        /// endpoint and the part after it is the time. Text without '%' gets the current time.
        /// </summary>
        public static NodeInfo Parse(string text) {
            var p = text.LastIndexOf('%');
            if (p < 0) {
                return new NodeInfo(NetUtility.GetEndPoint(text, false), Chronos.UtcNow);
            }
            else {
                var time = Utility.GetDateTime(text.Substring(p + 1));
                // The parsed time is marked as UTC without conversion, which matches the UTC value
                // written by Serialize.
                time = DateTime.SpecifyKind(time, DateTimeKind.Utc);
                return new NodeInfo(NetUtility.GetEndPoint(text.Substring(0, p), false), time);
            }
        }
    }
}

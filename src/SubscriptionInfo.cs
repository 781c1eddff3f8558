/*
 * Pairs a session with the full list of articles it should now follow. PeerConductor compares this
 * list against the session's current one. Neither value may be null, but the list may be empty.
 */
using System;
using System.Net.Sockets;
using libcommon;

namespace Ixrodor.Providers.P2P {
    class SubscriptionInfo {
        public readonly PeerSession Session;
        public readonly ArticleKey[] Articles;
        public SubscriptionInfo(PeerSession session, ArticleKey[] articles) {
            if (session == null) {
                throw new ArgumentNullException("session");
            }

            if (articles == null) {
                throw new ArgumentNullException("articles");
            }

            Session = session;
            Articles = articles;
        }
    }
}

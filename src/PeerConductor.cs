/*
 * Manages shared crawlers for article subscriptions. Calls to UpdateSubscriptions queue
 * SubscriptionInfo tasks for the ThreadPoolConsumer base. ProcessTask compares a session's old and
 * new article lists, leaves crawlers for dropped articles and joins or creates crawlers for added
 * ones. One PeerCrawler exists per article path, and the conductor shuts it down once Quit reports
 * that no subscriber is left. Each started crawler raises the task count, and its
 * ShutdownCompleted event lowers it. A session disconnect queues an empty list, which makes every
 * current subscription a removal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Linq;
using libcommon;
using Asynchrony.Threading;

namespace Ixrodor.Providers.P2P {
    class PeerConductor : ThreadPoolConsumer<SubscriptionInfo> {
        private class ArticleKeyPathComparer : IEqualityComparer<ArticleKey> {
            public bool Equals(ArticleKey x, ArticleKey y) {
                var xp = x.PermanentUrl.PathAndQuery;
                var yp = y.PermanentUrl.PathAndQuery;
                return string.Equals(xp, yp, StringComparison.Ordinal);
            }

            public int GetHashCode(ArticleKey obj) {
                return obj.PermanentUrl.PathAndQuery.GetHashCode();
            }
        }

        private readonly PeerManager manager;
        private readonly Dictionary<ArticleKey, PeerCrawler> crawlers = new Dictionary<ArticleKey, PeerCrawler>(new ArticleKeyPathComparer());
        private DateTime earlyint = DateTime.MaxValue;
        private DateTime letestint = DateTime.MinValue;

        public PeerConductor(PeerManager manager) {
            this.manager = manager;
            this.manager.OnDisconnectedSession += new SessionHandler(manager_OnDisconnectedSession);
        }

        public override string ToString() {
            return manager.ToString();
        }

        public PeerManager Manager {
            get { return this.manager; }
        }

        void manager_OnDisconnectedSession(ISession session_) {
            var session = (PeerSession)session_;
            try {
                UpdateSubscriptions(session, DefaultSubscriptionList);
            }
            catch (Exception ex) {
                Console.WriteLine("UPDATESUBSCRIPTIONS FAILED: {0}", ex);
            }
        }

        /// <summary>
        /// Returns true only for passive sessions at or above Protocol.VersionToCrawl.
        /// </summary>
        protected override bool FilterTask(SubscriptionInfo task) {
            if (!task.Session.Passive) {
                return false;
            }

            if (task.Session.ProtocolVersion < Protocol.VersionToCrawl) {
                return false;
            }

            return true;
        }

        protected override void ProcessTask(SubscriptionInfo task) {
            var session = task.Session;
            var subscriptions = task.Articles;

            // Except uses ArticleKey's own equality, not the path comparer that keys the
            // dictionary.
            var removings = session.Subscriptions.Except(subscriptions).ToArray();
            var appendings = subscriptions.Except(session.Subscriptions).ToArray();

            // The new list is stored before the crawlers change, so the next task compares against
            // it.
            session.Subscriptions = subscriptions;

            foreach (var crawlerId in removings) {
                PeerCrawler removingCrawler;

                if (!crawlers.TryGetValue(crawlerId, out removingCrawler)) {
                    continue;
                }

                // A non-zero result from Quit keeps the crawler. Only at zero is it removed and
                // shut down.
                if (removingCrawler.Quit(session.SessionId) != 0) {
                    continue;
                }

                lock (crawlers) {
                    crawlers.Remove(crawlerId);
                }
                removingCrawler.ShutdownAsync();
            }

            foreach (var crawlerId in appendings) {
                PeerCrawler existingCrawler;
                if (!crawlers.TryGetValue(crawlerId, out existingCrawler)) {
                    existingCrawler = new PeerCrawler(this, crawlerId);

                    // When preparing or starting fails, this article is skipped and the session
                    // does not join it.
                    if (!existingCrawler.PrepareOrDestroy()) {
                        continue;
                    }

                    // The handler is attached before StartOrDestroy, so a crawler that ends early
                    // still lowers the task count.
                    existingCrawler.ShutdownCompleted += crawler_ShutdownCompleted;

                    if (!existingCrawler.StartOrDestroy()) {
                        continue;
                    }

                    lock (crawlers) {
                        crawlers[crawlerId] = existingCrawler;
                    }

                    // Paired with DecrementTaskCount in crawler_ShutdownCompleted, which runs once
                    // for each started crawler.
                    IncrementTaskCount();
                }

                // Join runs for both new and existing crawlers, so each added article adds this
                // session as a subscriber.
                existingCrawler.Join(session, crawlerId);
            }
        }

        void crawler_ShutdownCompleted(Asynchrony.Workers.AsyncWorker sender) {
            ((PeerCrawler)sender).ShutdownCompleted -= this.crawler_ShutdownCompleted;

            this.DecrementTaskCount();
        }

        protected override void ShutdownProcessing() {
            // Each crawler taken out by FlushLocked is told to shut down. Completion arrives later
            // through crawler_ShutdownCompleted.
            foreach (var pair in crawlers.FlushLocked()) {
                pair.Value.ShutdownAsync();
            }

            lock (crawlers) {
                crawlers.Clear();
            }

            base.ShutdownProcessing();
        }

        /// <summary>
        /// A shared empty list. Passing it makes every current subscription a removal.
        /// </summary>
        static readonly ArticleKey[] DefaultSubscriptionList = new ArticleKey[0];

        public void UpdateSubscriptions(PeerSession session, ArticleKey[] subscriptions) {
            this.ProcessAsync(new SubscriptionInfo(session, subscriptions));
        }

        public void ReportStatus(Dictionary<string, string> dict) {
            foreach (var pair in crawlers.ToArrayLocked()) {
                // Writes one entry per crawler, keyed "p2p:cond:" plus the article name, holding
                // its subscriber count as text.
                dict["p2p:cond:" + pair.Key.Name] = pair.Value.SubscriberCount.ToString();
            }
        }

        internal void NotifyDelay(ArticleKey articleKey, TimeSpan delay) {
            PeerCrawler crawler;
            lock (crawlers) {
                crawlers.TryGetValue(articleKey, out crawler);
            }
            // A delay for an article without a crawler is dropped.
            if (crawler != null) {
                crawler.NotifyDelay(delay);
            }
        }
    }
}

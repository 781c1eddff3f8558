using System;
using System.Collections.Generic;
using Asynchrony.Workers;
using libcommon;

namespace Ixrodor.Providers.P2P
{
	/// <summary>
	/// Serves one article to the passive sessions subscribed to it. Each subscriber keeps its own
	/// key, whose host may differ from the others'.
	/// </summary>
	class PeerCrawler : AsyncWorker.Simple
	{
		private readonly Dictionary<long, (PeerSession Session, ArticleKey Key)> subscribers =
			new Dictionary<long, (PeerSession Session, ArticleKey Key)>();

		public PeerCrawler(PeerConductor conductor, ArticleKey articleKey)
		{
			this.WorkerName = "P2P:CRWL:" + conductor + ":" + articleKey.Name;
		}

		public int SubscriberCount
		{
			get
			{
				lock (this.subscribers)
					return this.subscribers.Count;
			}
		}

		public void Join(PeerSession session, ArticleKey articleKey)
		{
			lock (this.subscribers)
				this.subscribers[session.SessionId] = (session, articleKey);
		}

		/// <summary>
		/// Returns how many subscribers are left.
		/// </summary>
		public int Quit(long sessionId)
		{
			lock (this.subscribers)
			{
				this.subscribers.Remove(sessionId);
				return this.subscribers.Count;
			}
		}

		/// <summary>
		/// Sends each subscriber that understands it a DELAY with its own key and the delay in
		/// seconds.
		/// </summary>
		public void NotifyDelay(TimeSpan delay)
		{
			foreach (var pair in this.subscribers.ToArrayLocked())
			{
				var subscriber = pair.Value;
				if (subscriber.Session.ProtocolVersion >= Protocol.VersionToFeedbackDelay)
					subscriber.Session.SendNotify("DELAY", subscriber.Key.ToString(), delay.TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
			}
		}
	}
}

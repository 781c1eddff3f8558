/*
 * Declares the notifications a peer manager raises and the internal Fire methods that raise them.
 * Sessions and their reader and writer call a Fire method when a packet passes, when a handshake
 * or session changes state, or when a comment, directive, delay or product advertisement arrives.
 * Each Fire method copies the event into a local before testing it, so an unsubscribe on another
 * thread between the test and the call can't cause a null invocation. Each one also swallows any
 * handler exception, so the exception never reaches the thread that raised the event.
 */
using System;
using Asynchrony.Workers;

namespace Ixrodor.Providers.P2P
{
	public abstract class PeerManagerBase : AsyncManager
	{
		public delegate void ReceiveHandler(object source, ArticleKey articleKey, Comment comment);
		public delegate void ServerErrorHandler(Uri url, Exception ex);
		public delegate void NetworkErrorHandler(string category);
		public delegate void ProtocolErrorHandler(Version protocolVersion);
		public delegate void HandshakeErrorHandler(System.Net.EndPoint remote, HandshakePhase phase, string message);
		public delegate void HandshakeCompleteHandler(System.Net.EndPoint remote, Version prot, Version prog);
		public delegate void DelayFeedbackHandler(ArticleKey articleKey, TimeSpan delay);
		public delegate void ProductAdvertiseHandler(object source, string idType, string productId,
			string userAssociateTag, string userScreenName, string userComment, string nodeAssociateTag, ArticleKey[] bindings, int destinationCount);

		/// <summary>
		/// Raised for every transaction a session receives, before it is dispatched, and for every
		/// notification sent through SendNotifyInternal, before it is encoded.
		/// </summary>
		public event PacketFilter OnPacketIncoming;
		public event PacketFilter OnPacketOutgoing;
		public event ReceiveHandler OnReceiveComment;
		public event DirectiveHandler OnReceiveDirective;
		public event ServerErrorHandler OnServerError;
		public event NetworkErrorHandler OnPeerNotFound;
		public event ProtocolErrorHandler OnDetectNewProtocol;
		public event HandshakeErrorHandler OnHandshakeFailed;
		public event HandshakeCompleteHandler OnHandshakeCompleted;
		public event SessionHandler OnDidEstablishSession;
		public event SessionHandler OnDisconnectedSession;
		public event SessionHandler OnNegotiateFailed;
		public event SessionHandler OnShutdownSession;
		public event DelayFeedbackHandler OnDelayFeedback;
		public event ProductAdvertiseHandler OnAdvertiseProduct;

		protected PeerManagerBase()
		{
		}

		internal void FireDidEstablishSession(PeerSession session)
		{
			// Reading the field once means the delegate invoked is the one that was tested; if
			// several handlers are attached and one throws, the later ones in the invocation list
			// are skipped and the exception is dropped.
			SessionHandler invocation = this.OnDidEstablishSession;
			if (invocation != null)
			{
				try
				{
					invocation(session);
				}
				catch (Exception)
				{
				}
			}
		}

		internal void FireDisconnectedSession(PeerSession session)
		{
			SessionHandler invocation = this.OnDisconnectedSession;
			if (invocation != null)
			{
				try
				{
					invocation(session);
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Raised by the session reader when the connection ends before the peer's first line, its
		/// listening port, has been parsed.
		/// </summary>
		internal void FireNegotiateFailed(PeerSession session)
		{
			SessionHandler invocation = this.OnNegotiateFailed;
			if (invocation != null)
			{
				try
				{
					invocation(session);
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Raised by PeerSession when the peer sends BYE or FIN, after the receiving half of the
		/// socket has been shut down and before the manager processes the goodbye.
		/// </summary>
		internal void FireShutdownSession(PeerSession session)
		{
			SessionHandler invocation = this.OnShutdownSession;
			if (invocation != null)
			{
				try
				{
					invocation(session);
				}
				catch (Exception)
				{
				}
			}
		}

		internal void FireServerError(Uri url, Exception error)
		{
			ServerErrorHandler invocation = this.OnServerError;
			if (invocation != null)
			{
				try
				{
					invocation(url, error);
				}
				catch (Exception)
				{
				}
			}
		}

		internal void FirePeerNotFound(string category)
		{
			NetworkErrorHandler invocation = this.OnPeerNotFound;
			if (invocation != null)
			{
				try
				{
					invocation(category);
				}
				catch (Exception)
				{
				}
			}
		}

		internal void FireDetectNewProtocol(Version protocol)
		{
			ProtocolErrorHandler invocation = this.OnDetectNewProtocol;
			if (invocation != null)
			{
				try
				{
					invocation(protocol);
				}
				catch (Exception)
				{
				}
			}
		}

		internal void FireHandshakeFailed(System.Net.EndPoint remote, HandshakePhase phase, string message)
		{
			HandshakeErrorHandler invocation = this.OnHandshakeFailed;
			if (invocation != null)
			{
				try
				{
					invocation(remote, phase, message);
				}
				catch (Exception)
				{
				}
			}
		}

		internal void FireHandshakeCompleted(System.Net.EndPoint remote, Version prot, Version prog)
		{
			HandshakeCompleteHandler invocation = this.OnHandshakeCompleted;
			if (invocation != null)
			{
				try
				{
					invocation(remote, prot, prog);
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// The session is passed as the handler's object source, so subscribers get the sending
		/// peer along with the article key and comment.
		/// </summary>
		internal void FireReceiveMessage(PeerSession session, ArticleKey akey, Comment comment)
		{
			ReceiveHandler invocation = this.OnReceiveComment;
			if (invocation != null)
			{
				try
				{
					invocation(session, akey, comment);
				}
				catch (Exception)
				{
				}
			}
		}

		internal void FirePacketIncoming(PeerSession session, Transaction tran)
		{
			PacketFilter invocation = this.OnPacketIncoming;
			if (invocation != null)
			{
				try
				{
					invocation(session, tran);
				}
				catch (Exception)
				{
				}
			}
		}

		internal void FirePacketOutgoing(PeerSession session, Transaction tran)
		{
			PacketFilter invocation = this.OnPacketOutgoing;
			if (invocation != null)
			{
				try
				{
					invocation(session, tran);
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Only the command and request data reach the handler. The result is the handler's return
		/// value, which for a multicast delegate is the last handler's; false comes back both when
		/// nothing is attached and when a handler throws, so those two cases look the same.
		/// </summary>
		internal bool FireReceiveDirective(PeerSession session, Transaction tr)
		{
			DirectiveHandler invocation = this.OnReceiveDirective;
			if (invocation != null)
			{
				try
				{
					return invocation(session, tr.Command, tr.RequestData);
				}
				catch (Exception)
				{
				}
			}
			return false;
		}

		internal void FireDelayFeedback(ArticleKey articleKey, TimeSpan delay)
		{
			DelayFeedbackHandler invocation = this.OnDelayFeedback;
			if (invocation != null)
			{
				try
				{
					invocation(articleKey, delay);
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Forwards all nine values unchanged, with the session as the handler's object source.
		/// </summary>
		internal void FireAdvertiseProduct(PeerSession session, string advIdType, string advProductId,
			string advUserAssociateTag, string advUserScreenName, string advUserComment, string advNodeAssociateTag,
			ArticleKey[] bindingKeys, int destinationCount)
		{
			ProductAdvertiseHandler invocation = OnAdvertiseProduct;
			if (invocation != null)
			{
				try
				{
					invocation(session, advIdType, advProductId,
						advUserAssociateTag, advUserScreenName, advUserComment, advNodeAssociateTag,
						bindingKeys, destinationCount);
				}
				catch (Exception)
				{
				}
			}
		}
	}
}

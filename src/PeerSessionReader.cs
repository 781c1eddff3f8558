/*
 * Turns the bytes of one peer socket into transactions. Each receive callback decodes Shift_JIS
 * into a text buffer, splits out complete CRLF lines and feeds them through a small state machine.
 * The first line is the peer's listening port; after that, each packet is an optional transaction
 * id, a line count, the command and its arguments. Finished transactions go into a blocking queue
 * and a semaphore is released, and a thread pool wait on that semaphore takes one transaction per
 * release, decodes its arguments and hands it to the session. When the stream ends or fails,
 * queuing stops and shutdown completion is reported.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;

using Asynchrony.Net.Sockets;
using Asynchrony.Threading;
using Asynchrony.Workers;
using libcommon;

namespace Ixrodor.Providers.P2P
{
	class PeerSessionReader : AsyncWorker.Simple
	{
		/// <summary>
		/// Marks port, tid and len as not yet read from the current input.
		/// </summary>
		const int INVALID_INT = int.MinValue;

		readonly string name;
		private readonly PeerManager manager;
		private readonly PeerSession session;
		private readonly AsyncStreamSocket client;
		/// <summary>
		/// A Decoder rather than an Encoding keeps a multibyte character that is split between two
		/// receives pending until the next call.
		/// </summary>
		private readonly Decoder decoder = Encoding.GetEncoding("Shift_JIS").GetDecoder();
		private readonly char[] charbuf = new char[2000];
		private readonly StringBuilder textbuf = new StringBuilder();
		private string cmd;
		/// <summary>
		/// port is parsed once per connection and never reset, while tid, len and cmd are reset
		/// after every packet.
		/// </summary>
		private int port = INVALID_INT;
		private int tid = INVALID_INT;
		private int len = INVALID_INT;
		private bool inTimedout;
		private bool inReceiving;
		private readonly List<string> linebuf = new List<string>(64);

		// ProcessWorker
		readonly Semaphore signal = new Semaphore(0, int.MaxValue);
		readonly BlockingCollection<Transaction> packetbuf = new BlockingCollection<Transaction>();
		readonly ProcessArgs processArgs = new ProcessArgs();
		readonly TimeoutArgs timeoutArgs = new TimeoutArgs();

		public PeerSessionReader(PeerManager manager, PeerSession session, AsyncStreamSocket client)
		{
			this.decoder.Fallback = DecoderFallback.ReplacementFallback;
			this.name = "P2P:RECV:" + session;
			this.manager = manager;
			this.session = session;
			this.client = client;
			this.processArgs.reader = this;
			// With an infinite timeout and executeOnlyOnce false, ProcessTransaction runs once for
			// each semaphore release, so each queued transaction gets its own callback.
			this.processArgs.handle = ThreadPool.UnsafeRegisterWaitForSingleObject(this.signal,
				ProcessTransaction, this.processArgs, -1, false);
		}

		protected override void StartAsyncOperation()
		{
			client.Received = ReceiveCallback;
			AsyncSocketExtensions.ReceiveAsync(client);
			inReceiving = true;
		}

		protected override void OnFinished()
		{
			base.OnFinished();
			session.ShutdownAsync();
		}

		protected override bool InitiateShutdown()
		{
			// If the reader hasn't finished 10 seconds after shutdown starts, TimedOutShutdown
			// closes the socket, which ends the pending receive.
			Timer timer = new Timer(TimedOutShutdown, timeoutArgs, Timeout.Infinite, Timeout.Infinite);
			timeoutArgs.reader = this;
			timeoutArgs.timer = timer;
			if (!timer.Change(10000, Timeout.Infinite))
			{
				timeoutArgs.reader = null;
				timeoutArgs.timer = null;
				return false;
			}
			return true;
		}

		static void TimedOutShutdown(object state)
		{
			TimeoutArgs args = (TimeoutArgs)state;
			PeerSessionReader reader = args.reader;
			Timer timer = args.timer;
			// Clearing the shared args first means the close runs at most once, and after
			// CompleteShutdown has cleared reader the timer only disposes itself.
			args.reader = null;
			args.timer = null;
			if (reader != null)
			{
				reader.inTimedout = true;
				AsyncSocketExtensions.Close(reader.client);
			}
			timer.DisposeWithoutException();
		}

		protected override void CompleteShutdown()
		{
			timeoutArgs.reader = null;
		}

		protected override void DestroyImmediately()
		{
			this.processArgs.handle.Unregister(this.signal);
			this.signal.Dispose();
			this.processArgs.reader = null;
			this.timeoutArgs.reader = null;
			this.textbuf.Clear();
			this.packetbuf.Dispose();
		}

		void ReceiveCallback(AsyncStreamSocket client, SocketError result, byte[] data, int size, object state)
		{
			if (result == SocketError.Success)
			{
				var eof = size == 0;
				var index = 0;

				// Convert may stop when charbuf fills, so the loop runs until all size bytes are
				// consumed; when eof is set, an incomplete trailing sequence is flushed as a
				// replacement character.
				while (true)
				{
					int bc, cc;
					bool completed;
					decoder.Convert(data, index, size - index, charbuf, 0, charbuf.Length, eof,
						out bc, out cc, out completed);

					textbuf.Append(charbuf, 0, cc);
					index += bc;
					if (completed)
						break;
				}

				var start = 0;
				var valid = true;
				// The loop stops one short of the end so that i + 1 is valid; a trailing line
				// without its CRLF, or a CR whose LF hasn't arrived, stays in textbuf for the next
				// receive.
				for (var i = 0; i < textbuf.Length - 1; i++)
				{
					if (textbuf[i] == '\r' && textbuf[i + 1] == '\n')
					{
						var slice = textbuf.ToString(start, i - start);
						if (port == INVALID_INT)
						{
							if (!int.TryParse(slice, out port))
							{
								valid = false;
								break;
							}
						}
						else if (tid == INVALID_INT && session.ProtocolVersion < Protocol.VersionToNoTransactionId)
						{
							// Only protocols older than VersionToNoTransactionId send this id
							// line, and its value is reset after each packet.
							if (!int.TryParse(slice, out tid))
							{
								valid = false;
								break;
							}
						}
						else
						{
							if (len == INVALID_INT)
							{
								if (!int.TryParse(slice, out len) || len < 0)
								{
									valid = false;
									break;
								}
							}
							else
							{
								if (cmd == null)
								{
									cmd = slice;
								}
								else
								{
									linebuf.Add(slice);
								}
								if (linebuf.Count == len - 1)
								{
									EmitPacket();
								}
							}
						}

						// The next line starts after the LF, and i skips over that LF.
						start = i + 2;
						i++;
					}
				}

				if (valid)
				{
					if (start > 0)
					{
						// Drops only the consumed lines, keeping any partial one.
						textbuf.Remove(0, start);
					}

					if (!eof)
					{
						try
						{
							AsyncSocketExtensions.ReceiveAsync(this.client);
							return;
						}
						catch (Exception)
						{
						}
					}
				}
			}

			// Reached on a socket error, an unparsable header line, the end of the stream or a
			// failed re-arm; no more transactions are queued after this.
			this.packetbuf.CompleteAdding();
			// A connection that ends before its port line was parsed counts as a failed
			// negotiation.
			if (port == INVALID_INT)
			{
				this.manager.FireNegotiateFailed(session);
			}
			// Success, Shutdown and Disconnecting count as orderly ends and leave the socket open
			// for the writer's shutdown; any other error closes it.
			switch (result)
			{
				case SocketError.Success:
				case SocketError.Shutdown:
				case SocketError.Disconnecting:
					break;
				default:
					AsyncSocketExtensions.Close(this.client);
					break;
			}
			this.inReceiving = false;

			this.InformShutdownCompletion();
		}

		void EmitPacket()
		{
			var transac = new Transaction(cmd, linebuf.ToArray());
			try
			{
				packetbuf.Add(transac);
				// The transaction is counted as pending before the semaphore is released, so the
				// worker can't finish while one is queued; if Release throws, the count is undone
				// and the transaction stays in the queue unprocessed.
				IncrementTaskCount();
				try
				{
					signal.Release();
				}
				catch
				{
					DecrementTaskCount();
					throw;
				}
			}
			catch (Exception) { }

			// Parsing state is reset even when queuing failed, so the next line always starts a
			// new packet.
			tid = INVALID_INT;
			len = INVALID_INT;
			cmd = null;
			linebuf.Clear();
		}

		static void ProcessTransaction(object state, bool timeout /* Always false */)
		{
			var self = ((ProcessArgs)state).reader;
			try
			{
				var tran = self.packetbuf.Take();

				var req = tran.RequestData;
				for (var k = 0; k < req.Length; k++)
				{
					// Reverses the writer's encoding: <br> becomes a line break first and entities
					// are decoded afterwards, so an escaped &lt;br&gt; from the original text is
					// not mistaken for a break. The array is changed in place.
					req[k] = HttpUtility.HtmlDecode(req[k].Replace("<br>", Environment.NewLine));
				}

				try
				{
					self.session.Respond(tran);
				}
				catch (Exception)
				{
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				// Balances the IncrementTaskCount in EmitPacket whether or not Take and Respond
				// succeeded.
				self.DecrementTaskCount();
			}
		}

		public static void DumpThreadInfo(string name, string verb)
		{
			Console.WriteLine("{0}: {1} ({2:x})", verb, name, Thread.CurrentThread.ManagedThreadId);
		}

		class ProcessArgs
		{
			public PeerSessionReader reader;
			public RegisteredWaitHandle handle;
		}

		class TimeoutArgs
		{
			public PeerSessionReader reader;
			public Timer timer;
		}
	}
}

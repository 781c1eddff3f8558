/*
 * Encodes outgoing notifications and writes them to the peer socket on a worker thread, one queued
 * packet at a time. CreatePacketData builds the line format the peer's reader parses. In that
 * format, markup and characters Shift_JIS can't hold become HTML entities, and line breaks become
 * <br>. At shutdown the writer sends a closing BYE or FIN, chosen from what the peer sent and its
 * protocol, and then half-closes the socket.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Web;

using Asynchrony.Net;
using Asynchrony.Net.Sockets;
using Asynchrony.Threading;
using Asynchrony.Workers;

namespace Ixrodor.Providers.P2P
{
	class PeerSessionWriter : ThreadPoolConsumer<Packet>
	{
		private static readonly Encoding SHIFT_JIS;
		private readonly PeerSession session;
		private readonly AsyncStreamSocket client;
		/// <summary>
		/// Set when a send falls short or the consumer reports an exception; at shutdown a failed
		/// writer skips the closing packet and just closes the socket.
		/// </summary>
		private volatile bool failed;

		static readonly char[] CrLfArray;

		static readonly Packet BYE_TRANSACTION;

		static readonly Packet FIN_TRANSACTION;

		/// <summary>
		/// Replaces each character Shift_JIS can't encode with a decimal numeric reference; 16
		/// chars is enough for the longest one, &amp;#1114111;.
		/// </summary>
		class EntityRefEncoderFallback : EncoderFallback
		{
			public override int MaxCharCount => 16;

			public override EncoderFallbackBuffer CreateFallbackBuffer()
			{
				return new EntityRefEncoderFallbackBuffer();
			}
		}

		class EntityRefEncoderFallbackBuffer : EncoderFallbackBuffer
		{
			public string LastFallback;
			string s = string.Empty;
			int p;

			public override int Remaining => s.Length - p;

			/// <summary>
			/// Combines the surrogate pair into one code point: for U+1F600, high D83D and low DE00
			/// give 0x3D * 0x400 + 0x200 + 0x10000 = 128512, emitted as &amp;#128512;.
			/// </summary>
			public override bool Fallback(char charUnknownHigh, char charUnknownLow, int index)
			{
				// A fresh string is started only once the previous replacement has been fully
				// read; otherwise the new reference is appended.
				if (p == s.Length)
				{
					s = string.Empty;
					p = 0;
				}
				int i = (charUnknownHigh - 0xD800) * 0x400 + (charUnknownLow - 0xDC00) + 0x10000;
				s += $"&#{i};";
				return true;
			}

			public override bool Fallback(char charUnknown, int index)
			{
				if (p == s.Length)
				{
					s = string.Empty;
					p = 0;
				}
				s += $"&#{(int)charUnknown};";
				return true;
			}

			public override char GetNextChar()
			{
				if (p >= s.Length)
				{
					return '\0';
				}
				return s[p++];
			}

			public override bool MovePrevious()
			{
				if (p-- >= 0)
				{
					return true;
				}
				else
				{
					p = 0;
					return false;
				}
			}
		}

		static PeerSessionWriter()
		{
			PeerSessionWriter.SHIFT_JIS = Encoding.GetEncoding("Shift_JIS",
				new EntityRefEncoderFallback(), new DecoderExceptionFallback());
			CrLfArray = new[] { '\r', '\n' };
			// Built once, with no wait handle and with NoDelay set, and reused for every session's
			// closing packet.
			BYE_TRANSACTION = new Packet(CreatePacketData("BYE"), PacketFlags.NoDelay, null);
			FIN_TRANSACTION = new Packet(CreatePacketData("FIN"), PacketFlags.NoDelay, null);
		}

		public PeerSessionWriter(PeerManager manager, PeerSession session, AsyncStreamSocket client)
		{
			this.WorkerName = "P2P:SEND:" + session;
			this.session = session;
			this.client = client;
		}

		protected override ThreadPriority GetInitialPriority()
		{
			return ThreadPriority.Highest;
		}

		protected override void ProcessTask(Packet task)
		{
			try
			{
				SendPacket(task);
			}
			finally
			{
				// The signal is set even when SendPacket throws, so a synchronous sender waiting
				// in PeerSession wakes either way.
				if (task.Signal != null)
				{
					try
					{
						task.Signal.Set();
					}
					catch { }
				}
			}
		}

		protected override bool ProcessConsumerException(Packet task, Exception ex)
		{
			this.failed = true;
			AsyncSocketExtensions.Close(this.client);
			return false;
		}

		protected override void ShutdownProcessing()
		{
			try
			{
				// If the peer sent BYE, it is answered with FIN when its protocol is at least
				// VersionToSupportFin and with BYE otherwise; if it didn't, this side sends BYE.
				// Then the send half is shut down, and any failure closes the socket.
				if (this.failed)
				{
					AsyncSocketExtensions.Close(this.client);
				}
				else if (this.session.receivedbye)
				{
					if (session.ProtocolVersion >= Protocol.VersionToSupportFin)
					{
						SendPacket(FIN_TRANSACTION);
					}
					else
					{
						SendPacket(BYE_TRANSACTION);
					}
				}
				else
				{
					SendPacket(BYE_TRANSACTION);
				}
				this.client.Shutdown(SocketShutdown.Send);
			}
			catch
			{
				AsyncSocketExtensions.Close(this.client);
			}
		}

		protected override void FinishProcessing()
		{
			base.FinishProcessing();
			this.session.ShutdownAsync();
		}

		/// <summary>
		/// A packet that is never sent still releases its waiter, so a synchronous sender returns
		/// before its 10-second timeout.
		/// </summary>
		protected override void ProcessMissedTask(Packet task)
		{
			if (task.Signal != null)
			{
				try
				{
					task.Signal.Set();
				}
				catch { }
			}
		}

		public static byte[] CreatePacketData(string command, params string[] requestData)
		{
			var stream = new MemoryStream();
			var writer = new StreamWriter(stream, SHIFT_JIS);
			writer.NewLine = "\r\n";

			// 999 is a placeholder transaction id line, which SendPacket strips for newer
			// protocols.
			writer.WriteLine("999");
			// Counts the command plus its arguments; the peer's reader emits the packet after this
			// many lines following the count.
			writer.WriteLine(requestData.Length + 1);
			writer.WriteLine(command);
			foreach (var req in requestData)
			{
				if (req == null)
				{
					// A null argument becomes an empty line, so the line count still matches.
					writer.WriteLine();
				}
				else
				{
					// Entities are applied before line breaks become <br>, so a literal <br> in
					// the text goes out as &lt;br&gt; and every argument stays on one line; \r\n
					// is replaced first so that it yields one <br>, not two.
					var content = HttpUtility.HtmlEncode(req);
					if (content.IndexOfAny(CrLfArray) >= 0)
					{
						content = content.Replace("\r\n", "<br>");
						content = content.Replace("\r", "<br>");
						content = content.Replace("\n", "<br>");
					}
					writer.WriteLine(content);
				}
			}
			// Flush pushes the encoder's bytes into the stream before it is copied.
			writer.Flush();
			var data = stream.ToArray();
			writer.Close();
			stream.Close();
			writer.Dispose();
			stream.Dispose();
			return data;
		}

		void SendPacket(Packet task)
		{
			// In Shift_JIS "999\r\n" is 5 bytes, so peers at VersionToNoTransactionId or later
			// receive the packet without its transaction id line.
			var offset = session.ProtocolVersion >= Protocol.VersionToNoTransactionId ? 5 : 0;
			var size = task.Data.Length - offset;
			// A short send marks the writer failed and throws an IOException, so the closing
			// packet is skipped at shutdown.
			if (client.SendSynchronously(task.Data, offset, size,
				task.Flags.HasFlag(PacketFlags.NoDelay)) != size)
			{
				failed = true;
				throw new IOException("ソケットの送信サイズが要求と異なります。");
			}
		}
	}
}

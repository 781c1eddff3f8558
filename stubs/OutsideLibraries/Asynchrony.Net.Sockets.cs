// Stand-in for the outside library Asynchrony (namespaces Asynchrony.Net.Sockets and
// Asynchrony.Net.Sockets.IoCompletionPorts), which no registry serves: TCP sockets whose callbacks
// run on the thread pool, honouring the timeouts that the caller sets.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Asynchrony.Net.Sockets.IoCompletionPorts;

namespace Asynchrony.Net.Sockets
{
	public abstract class AsyncSocket : IDisposable
	{
		protected readonly Socket Socket;

		protected AsyncSocket(Socket socket)
		{
			Socket = socket;
		}

		/// <summary>
		/// Closes the socket at once: pending operations end with an error, and data still unsent
		/// has IocpStreamSocket.AsyncDisconnectTimeout to leave.
		/// </summary>
		public void Close(object state)
		{
			var timeout = IocpStreamSocket.AsyncDisconnectTimeout;
			try
			{
				if (timeout > 0)
				{
					Socket.LingerState = new LingerOption(true, (timeout + 999) / 1000);
				}
			}
			catch (Exception)
			{
			}
			Socket.Close();
		}

		public void CloseAndDispose(object state)
		{
			Close(state);
			Dispose();
		}

		public void Dispose()
		{
			Socket.Dispose();
		}
	}

	public class AsyncStreamSocket : AsyncSocket
	{
		readonly byte[] buffer = new byte[8192];

		public readonly EndPoint RemoteEndPoint;

		/// <summary>Gets the bytes at offset 0; a size of 0 is the end of the stream.</summary>
		public Action<AsyncStreamSocket, SocketError, byte[], int, object> Received;

		public AsyncStreamSocket(Socket socket) : base(socket)
		{
			RemoteEndPoint = socket.RemoteEndPoint;
		}

		/// <summary>Connects to the remote end within IocpClientSocket.AsyncConnectTimeout.</summary>
		public static AsyncStreamSocket Connect(EndPoint remote)
		{
			var socket = new Socket(remote.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
			using (var timeout = new CancellationTokenSource(IocpClientSocket.AsyncConnectTimeout))
			{
				try
				{
					socket.ConnectAsync(remote, timeout.Token).AsTask().GetAwaiter().GetResult();
				}
				catch (Exception)
				{
					socket.Dispose();
					throw;
				}
			}
			return new AsyncStreamSocket(socket);
		}

		/// <summary>Asks for one call of Received.</summary>
		public void ReceiveAsync(object state)
		{
			Task.Run(async () =>
			{
				var result = SocketError.Success;
				var size = 0;
				try
				{
					using (var timeout = new CancellationTokenSource(IocpStreamSocket.AsyncReceiveTimeout))
					{
						size = await Socket.ReceiveAsync(buffer, SocketFlags.None, timeout.Token);
					}
				}
				catch (SocketException ex)
				{
					result = ex.SocketErrorCode;
				}
				catch (OperationCanceledException)
				{
					result = SocketError.TimedOut;
				}
				catch (ObjectDisposedException)
				{
					result = SocketError.OperationAborted;
				}
				Received(this, result, buffer, size, state);
			});
		}

		/// <summary>Fills the whole range, or throws when the stream ends first.</summary>
		public void ReceiveSynchronously(byte[] data, int offset, int size)
		{
			while (size > 0)
			{
				var received = Socket.Receive(data, offset, size, SocketFlags.None);
				if (received == 0)
				{
					throw new SocketException((int)SocketError.ConnectionReset);
				}
				offset += received;
				size -= received;
			}
		}

		public int SendSynchronously(byte[] data, int offset, int size, bool nodelay)
		{
			Socket.NoDelay = nodelay;
			Socket.SendTimeout = IocpStreamSocket.AsyncSendTimeout;
			return Socket.Send(data, offset, size, SocketFlags.None);
		}

		public void Shutdown(SocketShutdown how)
		{
			Socket.Shutdown(how);
		}
	}

	public class AsyncServerSocket : AsyncSocket
	{
		public Action<AsyncServerSocket, SocketError, AsyncStreamSocket, object> Accepted;

		public AsyncServerSocket(IPEndPoint local) : base(new Socket(local.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
		{
			Socket.Bind(local);
			Socket.Listen(64);
		}

		/// <summary>Accepts one connection and hands it to Accepted.</summary>
		public void AcceptAsync(object state)
		{
			Task.Run(async () =>
			{
				var result = SocketError.Success;
				AsyncStreamSocket client = null;
				try
				{
					client = new AsyncStreamSocket(await Socket.AcceptAsync());
				}
				catch (SocketException ex)
				{
					result = ex.SocketErrorCode;
				}
				catch (ObjectDisposedException)
				{
					result = SocketError.OperationAborted;
				}
				Accepted(this, result, client, state);
			});
		}
	}
}

namespace Asynchrony.Net.Sockets.IoCompletionPorts
{
	/// <summary>Timeouts in milliseconds; Timeout.Infinite waits for ever.</summary>
	public static class IocpClientSocket
	{
		public static int AsyncConnectTimeout = Timeout.Infinite;
	}

	public static class IocpStreamSocket
	{
		public static int AsyncSendTimeout = Timeout.Infinite;
		public static int AsyncReceiveTimeout = Timeout.Infinite;
		public static int AsyncDisconnectTimeout = Timeout.Infinite;
	}
}

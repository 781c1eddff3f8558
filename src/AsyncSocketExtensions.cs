/*
 * Gives the asynchronous socket types parameterless shortcuts for closing, closing and disposing,
 * accepting and receiving. Each one passes null as the only argument of the matching library
 * method.
 */
using System.Net.Sockets;
using Asynchrony.Net.Sockets;
using Asynchrony.Threading;

namespace Ixrodor.Providers.P2P {
    using AsyncSocket = Asynchrony.Net.Sockets.AsyncSocket;

    static class AsyncSocketExtensions {
        public static void Close(this AsyncSocket socket) {
            socket.Close(null);
        }

        public static void CloseAndDispose(this AsyncSocket socket) {
            socket.CloseAndDispose(null);
        }

        public static void AcceptAsync(this AsyncServerSocket socket) {
            socket.AcceptAsync(null);
        }

        public static void ReceiveAsync(this AsyncStreamSocket socket) {
            socket.ReceiveAsync(null);
        }
    }
}

/*
 * Runs a blocking three-step handshake on a connected stream socket, guarded by a ten-second
 * watchdog. Run creates a HandshakeArgs and registers a one-shot thread-pool wait on its event.
 * Complete sets the event, so OnTimeout runs with timedOut false and only tears down the watch. If
 * the event is not set within ten seconds, OnTimeout runs with timedOut true and also closes the
 * socket. The peer's versions and id collect in the args and go to the established callback.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Net.Sockets;
using Asynchrony.Net.Sockets;
using Asynchrony.Threading;
using libcommon;

namespace Ixrodor.Providers.P2P {
    using AsyncSocket = Asynchrony.Net.Sockets.AsyncSocket;

    class HandshakeArgs {
        public AsyncSocket Socket;
        /// <summary>
        /// Volatile because OnTimeout can start before RegisterWatch has stored the handle, and
        /// that thread polls this field until it is set.
        /// </summary>
        public volatile RegisteredWaitHandle Handle;
        public Version ProtVer;
        public Version ProgVer;
        public Guid PeerId;
        ManualResetEvent Signal = new ManualResetEvent(false);

        public static readonly WaitOrTimerCallback CallbackOnTimeout = OnTimeout;

        static void OnTimeout(object state, bool timedOut) {
            var args = (HandshakeArgs)state;

            var socket = args.Socket;

            try {
                // Complete can set the event before UnsafeRegisterWaitForSingleObject returns. The
                // callback then finds Handle still null, so it yields until the assignment is
                // visible.
                while (args.Handle == null) {
                    Thread.Yield();
                }

                args.Handle.Unregister(args.Signal);
            }
            catch (Exception) {
            }
            finally {
                // Clearing Signal makes any later Complete call find null and do nothing. A
                // Complete that already read the old event only meets ObjectDisposedException,
                // which it swallows.
                args.Socket = null;
                args.Handle = null;
                args.Signal.Dispose();
                args.Signal = null;
            }

            // The socket is closed only when the ten seconds passed. On a normal completion it
            // stays open for the caller.
            if (timedOut) {
                try {
                    socket.Close();
                }
                catch (Exception) {
                }
            }
        }

        public void RegisterWatch() {
            // Timeout is 10000 ms and executeOnlyOnce is true, so the callback runs exactly once:
            // either when Signal is set or when the time runs out.
            Handle = ThreadPool.UnsafeRegisterWaitForSingleObject(Signal, CallbackOnTimeout, this, 10000, true);
        }

        static readonly Version ProgramVersion = Assembly.GetEntryAssembly().GetName().Version;

        /// <summary>
        /// Runs one side of the handshake on a connected socket, phase by phase in HandshakePhase
        /// order: each side sends its part, then reads the other's. The parts are
        /// Protocol.VERSION_DATA, the program version as four 32-bit numbers, and the peer id. A
        /// server refuses another major version with ErrorCode.REJECT_MAJOR. Success hands the
        /// socket on; a failure is reported with its phase and closes the socket.
        /// </summary>
        public static bool Run(PeerManager manager, AsyncStreamSocket socket, bool server, ConnectionHandler established) {
            var args = new HandshakeArgs { Socket = socket };
            var phase = HandshakePhase.ExchangeProtocolVersion;
            args.RegisterWatch();
            try {
                var protocol = Exchange(socket, Protocol.VERSION_DATA);
                args.ProtVer = new Version(protocol[0], protocol[1]);
                // A newer protocol from the peer is only reported. The handshake goes on unless
                // the major number differs.
                if (args.ProtVer > Protocol.CurrentVersion) {
                    manager.FireDetectNewProtocol(args.ProtVer);
                }
                if (protocol[0] != Protocol.VERSION_MAJOR) {
                    if (server) {
                        // Only the server writes the one-byte rejection code. Both sides then
                        // throw, and the catch block closes the socket.
                        socket.SendSynchronously(new[] { (byte)ErrorCode.REJECT_MAJOR }, 0, 1, true);
                    }
                    throw new ProtocolViolationException(ErrorCode.REJECT_MAJOR + ": " + args.ProtVer);
                }

                phase = HandshakePhase.ExchangeProgramVersion;
                var v = ProgramVersion;
                var program = Exchange(socket, new[] { v.Major, v.Minor, v.Build, v.Revision }.SelectMany(BitConverter.GetBytes).ToArray());
                args.ProgVer = new Version(BitConverter.ToInt32(program, 0), BitConverter.ToInt32(program, 4),
                    BitConverter.ToInt32(program, 8), BitConverter.ToInt32(program, 12));

                phase = HandshakePhase.ExchangePeerId;
                // Guid.ToByteArray yields 16 bytes, so exactly 16 bytes are read back for the
                // peer's id.
                args.PeerId = new Guid(Exchange(socket, manager.PeerId.ToByteArray()));
            }
            catch (Exception ex) {
                // Completing first means the watchdog sees timedOut false and does not close the
                // socket a second time. The phase variable still names the step that threw.
                args.Complete();
                socket.Close();
                manager.FireHandshakeFailed(socket.RemoteEndPoint, phase, ex.Message);
                return false;
            }
            args.Complete();
            established?.Invoke(socket, args.ProtVer, args.ProgVer, args.PeerId);
            return true;
        }

        /// <summary>
        /// Sends all of the local part, then reads exactly as many bytes. Both sides must therefore
        /// send parts of equal length in the same order.
        /// </summary>
        static byte[] Exchange(AsyncStreamSocket socket, byte[] mine) {
            socket.SendSynchronously(mine, 0, mine.Length, true);
            var theirs = new byte[mine.Length];
            socket.ReceiveSynchronously(theirs, 0, theirs.Length);
            return theirs;
        }

        public void Complete() {
            // Signal is copied to a local because OnTimeout may set the field to null and dispose
            // the event on another thread.
            var ev = Signal;
            if (ev != null) {
                try {
                    ev.Set();
                }
                catch (ObjectDisposedException) {
                }
            }
        }
    }
}

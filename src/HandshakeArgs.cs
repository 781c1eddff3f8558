using System;
using System.Threading;
using System.Net.Sockets;
using Asynchrony.Net.Sockets;
using Asynchrony.Threading;
using libnicort;
using libcommon;

namespace Ixrodor.Providers.P2P {
    using AsyncSocket = Asynchrony.Net.Sockets.AsyncSocket;

    /// <summary>
    /// Per-connection handshake state; a stalled handshake closes the socket when the 10-second
    /// watch expires unless Complete is called first.
    /// </summary>
    class HandshakeArgs {
        public AsyncSocket Socket;
        public volatile RegisteredWaitHandle Handle;
        public Version ProtVer;
        public Version ProgVer;
        public Guid PeerId;
        ManualResetEvent Signal = new ManualResetEvent(false);

        public static readonly WaitOrTimerCallback CallbackOnTimeout = OnTimeout;

        static void OnTimeout(object state, bool timedOut) {
            var cc = (HandshakeArgs)state;

            var socket = cc.Socket;

            try {
                // The callback can run before RegisterWatch has stored the handle, so it spins
                // until the assignment becomes visible.
                while (cc.Handle == null) {
                    Thread.Yield();
                }

                cc.Handle.Unregister(cc.Signal);
            }
            catch (Exception) {
            }
            finally {
                // Fields are cleared in finally so a later Complete finds no signal and does
                // nothing.
                cc.Socket = null;
                cc.Handle = null;
                cc.Signal = null;
            }

            // Only a real timeout closes the socket; a signalled completion just unregisters the
            // watch.
            if (timedOut) {
                try {
                    socket.Close();
                }
                catch (Exception) {
                }
            }
        }

        public void RegisterWatch() {
            // Fires once, after 10000 ms or when Signal is set, whichever comes first.
            Handle = ThreadPool.UnsafeRegisterWaitForSingleObject(Signal, CallbackOnTimeout, this, 10000, true);
        }

        public void Complete() {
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

/*
 * Keeps a list of local entry-point endpoints without duplicates and answers, for a given remote
 * address, which of those endpoints that address can connect to.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using Asynchrony.Net.Sockets;
using Asynchrony.Threading;
using libcommon;
using libnet;
using System.Linq;

namespace Ixrodor.Providers.P2P {
    using AsyncSocket = Asynchrony.Net.Sockets.AsyncSocket;

    class EntryPointManager {
        private readonly List<IPEndPoint> entrypointlist = new List<IPEndPoint>();

        /// <summary>
        /// Contains uses IPEndPoint equality, which compares both address and port. The same
        /// address on another port is therefore added as a separate entry.
        /// </summary>
        public void RegisterEntrypoint(IPEndPoint entrypoint) {
            lock (entrypointlist) {
                if (!entrypointlist.Contains(entrypoint)) {
                    entrypointlist.Add(entrypoint);
                }
            }
        }

        /// <summary>
        /// Filters a snapshot taken by ToArrayLocked, so registrations made during the filtering do
        /// not affect the result. The result can be empty.
        /// </summary>
        public IPEndPoint[] GetEntryPoints(IPAddress address) {
            return entrypointlist.ToArrayLocked().Where(e=>NetUtility.AreConnectable(address,e.Address)).ToArray();
        }
    }
}

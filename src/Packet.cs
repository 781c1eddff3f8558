/*
 * Carries an outgoing payload with its send flags and an optional wait handle. Broadcast builds
 * one with a null handle and sends it to many sessions.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using Asynchrony.Net.Sockets;
using Asynchrony.Threading;

namespace Ixrodor.Providers.P2P {
    public struct Packet {
        public readonly byte[] Data;
        internal readonly PacketFlags Flags;
        internal readonly EventWaitHandle Signal;

        internal Packet(byte[] data, PacketFlags flags, EventWaitHandle signal) {
            this.Data = data;
            this.Flags = flags;
            this.Signal = signal;
        }
    }
}

/*
 * Internal bit flags for packets: None is zero, and NoDelay is the lowest bit.
 */
using System;

namespace Ixrodor.Providers.P2P {
  [Flags]
  internal enum PacketFlags : int {
    None = 0,
    NoDelay = 1,
  }
}

/*
 * Tells whether a packet is outgoing or incoming.
 */
namespace Ixrodor.Providers.P2P {
  public enum PacketDirection {
    Outgoing,
    Incoming,
  }
}

/*
 * Lists handshake phases, declared from establishing a connection to establishing a session.
 */
namespace Ixrodor.Providers.P2P {
  public enum HandshakePhase {
    EstablishConnection,
    ExchangeProtocolVersion,
    ExchangeProgramVersion,
    ExchangePeerId,
    EstablishSession,
  }
}

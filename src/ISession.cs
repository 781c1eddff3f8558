/*
 * Describes a peer session by its id, passive flag, two versions, peer Guid and remote endpoint.
 */
using System;
using System.Net;

namespace Ixrodor.Providers.P2P {
  public interface ISession {
    #region properties
    long SessionId { get; }
    bool Passive { get; }

    Version ProtocolVersion { get; }
    Version ProgramVersion { get; }

    Guid PeerId { get; }

    IPEndPoint RemoteEndPoint { get; }
    #endregion

    #region methods
    /// <summary>
    /// The arguments are params, so callers may pass none.
    /// </summary>
    void SendAsync(string command, params string[] args);
    #endregion
  }
}

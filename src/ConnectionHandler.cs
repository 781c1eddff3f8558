/*
 * Declares a callback taking a socket, protocol and program versions, and a peer Guid.
 */
using System;
using Asynchrony;
using Asynchrony.Net.Sockets;
using Ixrodor;

namespace Ixrodor.Providers.P2P {
#region delegates

  public delegate void ConnectionHandler(AsyncStreamSocket connection, Version protocol, Version program, Guid peerId);

#endregion

}

/*
 * Callback taking a session, a command and its arguments, and returning a bool.
 */
using Ixrodor;

namespace Ixrodor.Providers.P2P {
#region delegates

  public delegate bool DirectiveHandler(ISession session, string command, string[] args);

#endregion

}

/*
 * Callback that receives a single session and returns nothing.
 */
using Ixrodor;

namespace Ixrodor.Providers.P2P {
#region delegates

  public delegate void SessionHandler(ISession session);

#endregion

}

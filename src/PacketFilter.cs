/*
 * Callback receiving a session and a Transaction, and returning nothing.
 */
namespace Ixrodor.Providers.P2P {
#region delegates

  public delegate void PacketFilter(ISession session, Transaction tran);

#endregion

}

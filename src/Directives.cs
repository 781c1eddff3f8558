/*
 * Enumerates directive kinds, with BoostFrequentcy as the only member.
 */
namespace Ixrodor.Providers.P2P {
  public enum Directives {
    BoostFrequentcy,
  }
}

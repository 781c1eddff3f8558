namespace Ixrodor.Providers.P2P {
  /// <summary>
  /// Values are fixed byte codes, so renumbering would change what the other side decodes.
  /// </summary>
  public enum ErrorCode : byte {
    /// <summary>
    /// Errorcode: IDENTIFICATION REJECT TOO MANY CONNECTIONS
    /// </summary>
    FULL_CONNECTED = 0,

    /// <summary>
    /// Errorcode: IDENTIFICATION REJECT MAJOR DIFF
    /// </summary>
    REJECT_MAJOR = 1,

    /// <summary>
    /// Errorcode: IDENTIFICATION REJECT MINOR DIFF
    /// </summary>
    REJECT_MINOR = 2,
  }
}

/*
 * Int-backed bit flags for transactions, where zero means no flag is set.
 */
using System;

namespace Ixrodor.Providers.P2P {
	
	[Flags]
	enum TransactionFlags: int {
		None = 0,
		/// <summary>
		/// Any new member needs its own power of two so flags combine without overlap.
		/// </summary>
		NoDelay = 1,
	}
	
}

// Stand-in for the outside library libchronos, which no registry serves: the clock and the
// factories of threads and events that the P2P provider takes from it.
using System;
using System.Threading;

namespace libchronos
{
	public static class Chronos
	{
		public static DateTime UtcNow
		{
			get { return DateTime.UtcNow; }
		}

		public static Thread CreateThread(ThreadStart start)
		{
			return new Thread(start);
		}

		public static EventWaitHandle CreateManualResetEvent(bool initialState)
		{
			return new ManualResetEvent(initialState);
		}
	}
}

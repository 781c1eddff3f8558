using System;
using System.Runtime.CompilerServices;
using System.Text;

namespace Ixrodor.Providers.P2P
{
	/// <summary>P2P プロトコルに関しての情報を提供するクラスです。</summary>
	public static class Protocol
	{
		public const int VERSION_MAJOR = 1;
		public const int VERSION_MINOR = 20;

		/// <summary>現在の P2P プロトコルバージョンです。</summary>
		public static readonly Version CurrentVersion = new Version(VERSION_MAJOR, VERSION_MINOR);
		/// <summary>内部の通信ソフトでの Handshake 用のプロトコルバージョン</summary>
		public static readonly byte[] VERSION_DATA = new byte[] { VERSION_MAJOR, VERSION_MINOR };

		/// <summary>
		/// Each threshold is compared against a session's ProtocolVersion to turn a feature on.
		/// MinimumVersion equals CurrentVersion, which is 1.20.
		/// </summary>
		public static Version VersionToQuery = new Version(1, 12);
		public static Version VersionToCrawl = new Version(1, 13);
		public static Version VersionToAdvertiseProduct = new Version(1, 14);
		public static Version VersionToNoTransactionId = new Version(1, 15);
		public static Version VersionToSupportFin = new Version(1, 16);
		public static Version VersionToServerTime = new Version(1, 17);
		public static Version VersionToFeedbackDelay = new Version(1, 18);
		public static Version VersionToWaitForFinish = new Version(1, 19);
		public static Version MinimumVersion = new Version(1, 20);
		public static Version VersionToAccurateDat = new Version(1, 20);

		/// <summary>
		/// The protocol's text is Shift_JIS, which .NET serves from the code-pages provider: it is
		/// registered once, before PeerSessionReader and PeerSessionWriter first use it.
		/// </summary>
		[ModuleInitializer]
		internal static void RegisterShiftJis()
		{
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		}
	}
}

/*
 * Checks pure formatting rules: how a packet is encoded and how NodeInfo is written, parsed,
 * ordered and compared.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using libcommon;
using Xunit;

namespace Ixrodor.Providers.P2P.Tests
{
	public class RuleTests
	{
		[Fact]
		public void PacketDataHasHeaderCountEntitiesAndLineBreaks()
		{
			var data = PeerSessionWriter.CreatePacketData("CMD", "a<b&", "x\r\ny\nz", null, "あ한");

			// The 5 is the command plus four values. The null value becomes an empty line, markup
			// characters become entities and inner line breaks become <br>. One character is sent
			// as raw bytes, the other as a numeric entity.
			var expected = Encoding.ASCII.GetBytes("999\r\n5\r\nCMD\r\na&lt;b&amp;\r\nx<br>y<br>z\r\n\r\n")
				.Concat(new byte[] { 0x82, 0xA0 })
				.Concat(Encoding.ASCII.GetBytes("&#54620;\r\n"));
			Assert.Equal(expected, data);
		}

		[Fact]
		public void NodeInfoTextRoundTripsInUtcAndSplitsOnTheLastPercent()
		{
			var time = new DateTime(2026, 12, 14, 7, 5, 3, 123, DateTimeKind.Utc);
			var node = NodeInfo.Parse(new NodeInfo(new IPEndPoint(IPAddress.Loopback, 8080), time).Serialize(null));
			Assert.Equal(new IPEndPoint(IPAddress.Loopback, 8080), node.EndPoint);
			Assert.Equal(time, node.UpdatedTime);
			Assert.Equal(DateTimeKind.Utc, node.UpdatedTime.Kind);

			// Splitting on the last percent keeps the IPv6 scope id 2 in the address.
			var scoped = NodeInfo.Parse("[fe80::1%2]:8080%" + Utility.Serialize(time));
			Assert.Equal(2, scoped.EndPoint.Address.ScopeId);
			Assert.Equal(time, scoped.UpdatedTime);

			var untimed = NodeInfo.Parse("127.0.0.1:80");
			Assert.Equal(DateTimeKind.Utc, untimed.UpdatedTime.Kind);
			Assert.True(DateTime.UtcNow - untimed.UpdatedTime < TimeSpan.FromMinutes(1));
		}

		[Fact]
		public void NodeInfosSortNewestFirstAndAreEqualByEndPoint()
		{
			var endpoint = new IPEndPoint(IPAddress.Loopback, 80);
			var old = new NodeInfo(endpoint, new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc));
			var recent = new NodeInfo(new IPEndPoint(IPAddress.Loopback, 81), new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc));
			var nodes = new[] { old, recent };
			Array.Sort(nodes);
			Assert.Equal(new[] { recent, old }, nodes);
			// Ordering looks only at the time, while equality and hash look only at the endpoint.
			Assert.Equal(0, old.CompareTo(new NodeInfo(recent.EndPoint, old.UpdatedTime)));

			var same = new NodeInfo(endpoint);
			Assert.Equal(old, same);
			Assert.Equal(old.GetHashCode(), same.GetHashCode());
			Assert.NotEqual(old, recent);
		}
	}
}

// Stand-in for the outside library libnet, which no registry serves: endpoint texts, the rule of
// which addresses can reach each other, and the query to the official server.
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;

namespace libnet
{
	public static class NetUtility
	{
		/// <summary>The setting that names the official server's base URL.</summary>
		public const string OfficialServerSetting = "OFFICIAL_SERVER";

		public static string Serialize(IPEndPoint endpoint)
		{
			return endpoint.ToString();
		}

		/// <summary>
		/// Reads "address:port"; with resolve, the host may be a name. Null for any other text.
		/// </summary>
		public static IPEndPoint GetEndPoint(string text, bool resolve)
		{
			IPEndPoint endpoint;
			if (IPEndPoint.TryParse(text, out endpoint) && endpoint.Port != 0)
			{
				return endpoint;
			}
			var colon = text.LastIndexOf(':');
			int port;
			if (!resolve || colon < 0 || !int.TryParse(text.Substring(colon + 1), out port))
			{
				return null;
			}
			try
			{
				return new IPEndPoint(Dns.GetHostAddresses(text.Substring(0, colon)).First(), port);
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Whether either address can reach the other: a loopback address reaches only loopback
		/// addresses of its own family.
		/// </summary>
		public static bool AreConnectable(IPAddress a, IPAddress b)
		{
			return a.AddressFamily == b.AddressFamily && IPAddress.IsLoopback(a) == IPAddress.IsLoopback(b);
		}

		/// <summary>
		/// Sends "key=value" arguments to a page of the official server that the setting names, as a
		/// form when post is set, else as a query; null when no server is set or none answers.
		/// </summary>
		public static string QueryOfficialServer(string page, bool post, params string[] args)
		{
			var server = Environment.GetEnvironmentVariable(OfficialServerSetting);
			if (string.IsNullOrEmpty(server))
			{
				return null;
			}
			var query = string.Join("&", args.Select(arg =>
			{
				var equal = arg.IndexOf('=') + 1;
				return arg.Substring(0, equal) + Uri.EscapeDataString(arg.Substring(equal));
			}));
			try
			{
				using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
				{
					var url = new Uri(new Uri(server), page);
					var response = post
						? http.PostAsync(url, new StringContent(query, Encoding.ASCII, "application/x-www-form-urlencoded")).Result
						: http.GetAsync(url + "?" + query).Result;
					return response.IsSuccessStatusCode ? response.Content.ReadAsStringAsync().Result.Trim() : null;
				}
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}

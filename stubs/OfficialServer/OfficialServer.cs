// Stand-in for the official server, which can't be had: it answers "p2p.php" with
// "command=register" by the address that the request came from, and keeps the nodes registered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace OfficialServer
{
	public class OfficialServer
	{
		readonly HttpListener listener = new HttpListener();

		/// <summary>"category address:port" for each registration.</summary>
		public readonly List<string> Registrations = new List<string>();

		public OfficialServer(string prefix)
		{
			listener.Prefixes.Add(prefix);
			listener.Start();
		}

		/// <summary>Serves on the URL prefix given, such as http://127.0.0.1:8080/.</summary>
		public static void Main(string[] args)
		{
			var server = new OfficialServer(args[0]);
			Console.WriteLine("official server stand-in on {0}", string.Join(" ", server.listener.Prefixes));
			server.Run();
		}

		public void Run()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch (HttpListenerException)
				{
					return;
				}
				Answer(context);
			}
		}

		public void Stop()
		{
			listener.Close();
		}

		void Answer(HttpListenerContext context)
		{
			var request = context.Request;
			var text = request.HttpMethod == "POST"
				? new StreamReader(request.InputStream, Encoding.ASCII).ReadToEnd()
				: request.Url.Query.TrimStart('?');
			var form = HttpUtility.ParseQueryString(text);
			var answer = "unknown command";
			context.Response.StatusCode = 400;
			if (request.Url.AbsolutePath.EndsWith("/p2p.php") && form["command"] == "register")
			{
				answer = request.RemoteEndPoint.Address.ToString();
				context.Response.StatusCode = 200;
				var registration = form["category"] + " " + answer + ":" + form["port"];
				lock (Registrations)
				{
					Registrations.Add(registration);
				}
				Console.WriteLine("register {0}", registration);
			}
			var data = Encoding.ASCII.GetBytes(answer);
			context.Response.OutputStream.Write(data, 0, data.Length);
			context.Response.Close();
		}
	}
}

namespace Ixrodor.Providers.P2P
{
	/// <summary>
	/// One request of the line protocol: a command and its decoded lines.
	/// </summary>
	public sealed record Transaction(string Command, string[] RequestData);
}

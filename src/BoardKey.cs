namespace Ixrodor
{
	/// <summary>
	/// A board: Name is its category, Host goes into the permanent URLs of its articles.
	/// </summary>
	public sealed record BoardKey(string Host, string Name);
}

using System;

namespace Ixrodor
{
	/// <summary>
	/// One comment. Time is UTC; ServerTime is when the server got it, or null.
	/// </summary>
	public sealed record Comment(int Number, DateTime Time, string[] Body, string[] Data, CommentType Type, DateTime? ServerTime);
}

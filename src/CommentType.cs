/*
 * A flag set of comment kinds: None is empty, Boosting is bit 1.
 */
using System;

namespace Ixrodor
{
	[Flags]
	public enum CommentType
	{
		None = 0,
		Boosting = 1,
	}
}

using System;

namespace Ixrodor
{
	/// <summary>
	/// An article of a board. ToString gives the permanent URL, which Parse reads back.
	/// </summary>
	public sealed record ArticleKey(BoardKey Board, string Name)
	{
		public Uri PermanentUrl
		{
			get { return new Uri("http://" + Board.Host + "/" + Board.Name + "/" + Name + "/"); }
		}

		public override string ToString()
		{
			return PermanentUrl.ToString();
		}

		public static ArticleKey Parse(string text)
		{
			var url = new Uri(text);
			var path = url.AbsolutePath.Trim('/').Split('/');
			return new ArticleKey(new BoardKey(url.Authority, path[0]), path[1]);
		}
	}
}

namespace Ixrodor
{
	/// <summary>
	/// The host's board service: the caller of PeerManager implements it and hands it in.
	/// </summary>
	public abstract class Service
	{
		public abstract CommentType CheckCommentType(int number, string[] body, string[] data);
	}
}

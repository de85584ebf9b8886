namespace UruLinkbookManager
{
	/// <summary>
	/// An age's book: its names and the MD5 sums that its pages share.
	/// </summary>
	public class DescriptiveBook
	{
		public string agename;
		public string fullname;
		public MD5Store md5Cache = new MD5Store();

		public DescriptiveBook(string agename, string fullname)
		{
			this.agename = agename;
			this.fullname = fullname;
		}
	}
}

using System;

namespace UruLinkbookManager
{
	/// <summary>The kinds after FileFailed end a download.</summary>
	public enum DownloadStatusCode
	{
		Progress,
		FileFailed,
		MirrorFinished,
		Cancelled,
		NoMirrors
	}

	public delegate void DownloadMessager(DescriptivePage page, DownloadMessage message);

	/// <summary>
	/// What a download reports: a file's progress, a file that failed, or its end.
	/// </summary>
	public class DownloadMessage
	{
		public DownloadStatusCode status;
		public DescriptivePage page;
		public string filename = "";
		public int percent;
		public Exception error;

		public DownloadMessage(DownloadStatusCode status, DescriptivePage page)
		{
			this.status = status;
			this.page = page;
		}
	}
}

using System;

namespace UruLinkbookManager
{
	public enum UploadStatusCode
	{
		Progress,
		FileFailed,
		MirrorFinished
	}

	public delegate void UploadMessager(UploadMessage message);

	/// <summary>
	/// What an upload reports: a file's progress, a file that failed, or the end of a mirror.
	/// </summary>
	public class UploadMessage
	{
		public UploadStatusCode status;
		public string filename = "";
		public int percent;
		public Uri URI;
		public string errormsg = "";
		public Exception exception;

		public UploadMessage(UploadStatusCode status, string filename)
		{
			this.status = status;
			this.filename = filename;
		}
	}
}

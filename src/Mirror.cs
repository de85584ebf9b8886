/*
 * Moves an age's files as chains of asynchronous WebClient transfers, where the completion of one
 * file starts the next. Downloads are queued with AddFile and started by StartDownload, which
 * takes a snapshot of the queue and empties it, so files added later wait for the next call.
 * Uploads gather the page's files from under the game's folder. A failed file is reported and
 * skipped, and each chain ends with MirrorFinished.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;

namespace UruLinkbookManager
{
	/// <summary>
	/// A flat folder on an HTTP or FTP server that holds an age's files; FTP mirrors also take uploads.
	/// </summary>
	public class Mirror
	{
		public string downloadaddr;
		public string ftpuploadaddr = "";
		/// <summary>
		/// Parallel lists, where entry n of queuedFolders is the local folder for entry n of
		/// queuedFiles; AddFile keeps them the same length.
		/// </summary>
		private List<string> queuedFiles = new List<string>();
		private List<string> queuedFolders = new List<string>();

		public Mirror(string address)
		{
			downloadaddr = address;
			if (address.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase))
				ftpuploadaddr = address;
		}

		public override string ToString()
		{
			return downloadaddr;
		}

		public void AddFile(string filename, string folder)
		{
			queuedFiles.Add(filename);
			queuedFolders.Add(folder);
		}

		public void StartDownload(DownloadMessager d, DescriptivePage page)
		{
			List<string> files = new List<string>(queuedFiles), folders = new List<string>(queuedFolders);
			queuedFiles.Clear();
			queuedFolders.Clear();
			downloadNext(d, page, files, folders, 0);
		}

		private void downloadNext(DownloadMessager d, DescriptivePage page, List<string> files, List<string> folders, int i)
		{
			// An empty queue reaches this at once, so MirrorFinished is sent before StartDownload
			// returns.
			if (i == files.Count)
			{
				Log.Write("Finished downloading from " + downloadaddr, "MirrorDownload");
				d(page, new DownloadMessage(DownloadStatusCode.MirrorFinished, page));
				return;
			}
			// One message object serves the whole file. It is updated in place and sent again on
			// each progress event, and on failure it is sent once more with status FileFailed.
			DownloadMessage m = new DownloadMessage(DownloadStatusCode.Progress, page);
			m.filename = files[i];
			// The target folder is made first, since writing the file into a folder that does not
			// exist would fail.
			Directory.CreateDirectory(folders[i]);
			WebClient client = new WebClient();
			client.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs e)
			{
				m.percent = e.ProgressPercentage;
				d(page, m);
			};
			client.DownloadFileCompleted += delegate(object sender, AsyncCompletedEventArgs e)
			{
				client.Dispose();
				if (e.Error != null)
				{
					Log.Write("Downloading " + files[i] + " failed: " + e.Error.Message, "MirrorDownload");
					m.status = DownloadStatusCode.FileFailed;
					m.error = e.Error;
					// The partly written file is removed, so a failed download leaves no file
					// behind.
					File.Delete(Path.Combine(folders[i], files[i]));
					d(page, m);
				}
				downloadNext(d, page, files, folders, i + 1);
			};
			Log.Write("Downloading " + downloadaddr + files[i], "MirrorDownload");
			client.DownloadFileAsync(new Uri(downloadaddr + files[i]), Path.Combine(folders[i], files[i]));
		}

		/// <summary>
		/// Uploads the page's files one after another; the end is reported after this returns.
		/// </summary>
		public void StartUpload(UploadMessager u, DescriptivePage page)
		{
			List<string> files = new List<string>();
			addPaths(files, "dat", page.datFiles);
			addPaths(files, "SDL", page.sdlFiles);
			addPaths(files, "Python", page.pythonFiles);
			addPaths(files, "sfx", page.sfxFiles);
			addPaths(files, "ULM/images", page.linkimgFiles);
			// With no current context, a plain SynchronizationContext posts to the thread pool;
			// either way, the first upload begins only after StartUpload returns.
			SynchronizationContext context = SynchronizationContext.Current ?? new SynchronizationContext();
			context.Post(delegate { uploadNext(u, files, 0); }, null);
		}

		private void addPaths(List<string> paths, string subpath, IList<string> files)
		{
			foreach (string file in files)
				paths.Add(ULMConfig.BaseFolder + "/" + subpath + "/" + file);
		}

		private void uploadNext(UploadMessager u, List<string> files, int i)
		{
			if (i == files.Count)
			{
				Log.Write("Finished uploading to " + ftpuploadaddr, "MirrorUpload");
				u(new UploadMessage(UploadStatusCode.MirrorFinished, ""));
				return;
			}
			UploadMessage m = new UploadMessage(UploadStatusCode.Progress, Path.GetFileName(files[i]));
			// Only the bare file name is appended, so files of every kind land in the same remote
			// folder.
			m.URI = new Uri(ftpuploadaddr + m.filename);
			if (!File.Exists(files[i]))
			{
				Log.Write("Cannot upload " + files[i] + ": the file does not exist", "MirrorUpload");
				m.status = UploadStatusCode.FileFailed;
				m.errormsg = "local file " + files[i] + " does not exist";
				u(m);
				uploadNext(u, files, i + 1);
				return;
			}
			// The length is at least 1, so an empty file does not divide by zero; for example, 500
			// bytes sent of 2000 gives 25.
			long length = Math.Max(1, new FileInfo(files[i]).Length);
			WebClient client = new WebClient();
			client.UploadProgressChanged += delegate(object sender, UploadProgressChangedEventArgs e)
			{
				m.percent = (int)(e.BytesSent * 100 / length); // the FTP upload does not know its total
				u(m);
			};
			client.UploadFileCompleted += delegate(object sender, UploadFileCompletedEventArgs e)
			{
				client.Dispose();
				if (e.Error != null)
				{
					Log.Write("Uploading " + m.URI + " failed: " + e.Error.Message, "MirrorUpload");
					m.status = UploadStatusCode.FileFailed;
					m.exception = e.Error;
					u(m);
				}
				uploadNext(u, files, i + 1);
			};
			Log.Write("Uploading " + files[i] + " to " + m.URI, "MirrorUpload");
			client.UploadFileAsync(m.URI, files[i]);
		}
	}
}

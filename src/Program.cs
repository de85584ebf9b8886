/*
 * Reads the page file named on the command line, using its file name without extension as both of
 * the book's names, and runs print, check, download or upload on it; new instead prints a blank
 * page for the given age. The exit code is 1 for bad usage, a failed check or a failed download,
 * and 0 otherwise.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace UruLinkbookManager
{
	/// <summary>
	/// The start: runs one command on a descriptive text page, from the game's folder.
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// Windows Forms dialogs need a single-threaded apartment.
		/// </summary>
		[STAThread]
		public static int Main(string[] args)
		{
			string command = args.Length > 0 ? args[0] : "";
			if (args.Length == 2 && command == "new")
			{
				Console.Write(new DescriptivePage(new DescriptiveBook(args[1], args[1])).getPageString());
				return 0;
			}
			if (!(args.Length == 2 && (command == "print" || command == "check" || command == "download" || command == "upload")) && !(args.Length == 4 && command == "check"))
			{
				Console.WriteLine("usage: UruLinkbookManager.exe print PAGE | new AGENAME | check PAGE [SUBPATH FILE] | download PAGE | upload PAGE");
				return 1;
			}
			string agename = Path.GetFileNameWithoutExtension(args[1]);
			DescriptivePage page = new DescriptivePage(File.ReadAllText(args[1]), new DescriptiveBook(agename, agename));
			if (command == "print")
				Console.Write(page.getPageString());
			else if (command == "check")
			{
				bool ok = args.Length == 4 ? page.checkFile(args[2], args[3]) : page.checkIntegrity();
				Console.WriteLine(ok ? "OK" : "FAILED");
				return ok ? 0 : 1;
			}
			else if (command == "download")
				return download(page);
			else
				page.uploadVersion();
			return 0;
		}

		private static int download(DescriptivePage page)
		{
			bool done = false, failed = false;
			page.downloadVersion(delegate(DescriptivePage p, DownloadMessage m)
			{
				Console.WriteLine(m.status + " " + m.filename + (m.status == DownloadStatusCode.Progress ? " " + m.percent + "%" : "") + (m.error != null ? ": " + m.error.Message : ""));
				// Any FileFailed, Cancelled or NoMirrors message marks the run as failed; for
				// example, one FileFailed followed by MirrorFinished returns 1.
				failed |= m.status != DownloadStatusCode.Progress && m.status != DownloadStatusCode.MirrorFinished;
				done |= m.status > DownloadStatusCode.FileFailed;
			});
			// Pumps this thread's messages, so that dialogs and callbacks posted to it can run
			// until an ending message arrives.
			while (!done)
			{
				Application.DoEvents();
				Thread.Sleep(100);
			}
			return failed ? 1 : 0;
		}
	}
}

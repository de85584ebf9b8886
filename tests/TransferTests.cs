/*
 * Runs downloads and uploads against local servers whose addresses and folders come from
 * environment variables, then checks the files that land on disk or on the FTP server. Jobs run on
 * the test thread while Windows Forms messages are pumped, so a timer can close dialogs and keep
 * each UploadWindow for inspection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using UruLinkbookManager;
using Xunit;

namespace UruLinkbookManager.Tests
{
	/// <summary>
	/// Jobs 5 and 6 against the HTTP and FTP servers that tests/run starts; dialogs and message boxes are closed by a timer.
	/// </summary>
	public class TransferTests : GameFolderTest
	{
		string httpUrl = Environment.GetEnvironmentVariable("ULM_HTTP_URL"), httpDir = Environment.GetEnvironmentVariable("ULM_HTTP_DIR");
		string ftpUrl = Environment.GetEnvironmentVariable("ULM_FTP_URL"), ftpDir = Environment.GetEnvironmentVariable("ULM_FTP_DIR");
		List<DownloadMessage> messages = new List<DownloadMessage>();
		List<UploadWindow> windows = new List<UploadWindow>();

		/// <summary>Runs the job on this thread as Program does, closing every dialog but the upload window.</summary>
		void closingDialogs(Action job)
		{
			// Clears any context the test runner installed, so this thread starts without one, as
			// Program's thread does.
			SynchronizationContext.SetSynchronizationContext(null);
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			// A Windows Forms timer ticks only while this thread pumps messages, through DoEvents
			// or a modal dialog's loop.
			timer.Interval = 20;
			timer.Tick += delegate
			{
				// The open forms are copied before any is closed; the same UploadWindow can be
				// added on every tick, so the tests read windows[0].
				foreach (Form f in new List<Form>(System.Linq.Enumerable.Cast<Form>(Application.OpenForms)))
				{
					if (f is UploadWindow)
						windows.Add((UploadWindow)f);
					else
						f.Close();
				}
			};
			timer.Start();
			job();
			timer.Dispose();
		}

		void download(string pagedata)
		{
			DescriptivePage page = read(pagedata);
			closingDialogs(delegate
			{
				page.downloadVersion(delegate(DescriptivePage p, DownloadMessage m) { messages.Add(m); });
				// Waits at most 300 × 100 ms, or 30 seconds, for the last message to be one that
				// ends a download; messages is kept across calls within a test.
				for (int i = 0; i < 300 && (messages.Count == 0 || messages[messages.Count - 1].status <= DownloadStatusCode.FileFailed); i++)
				{
					Application.DoEvents();
					Thread.Sleep(100);
				}
			});
		}

		[Fact]
		public void downloadFetchesMissingAndDamagedFiles()
		{
			string dat = put(httpDir, "dl.dat", "dat"), sdl = put(httpDir, "dl.sdl", "sdl");
			put(game + "/SDL", "dl.sdl", "damaged");
			download("datfile:dl.dat=" + dat + "\r\nsdlfile:dl.sdl=" + sdl + "\r\npyfile:lacking.py=\r\nmirror:" + httpUrl + "\r\n");
			Assert.Equal("dat", File.ReadAllText(game + "/dat/dl.dat"));
			Assert.Equal("sdl", File.ReadAllText(game + "/SDL/dl.sdl"));
			// lacking.py was never put on the server, so it is the one expected failure, while the
			// missing dl.dat and the damaged dl.sdl are fetched.
			Assert.Equal("lacking.py", messages.Find(m => m.status == DownloadStatusCode.FileFailed).filename);
			Assert.Equal(DownloadStatusCode.MirrorFinished, messages[messages.Count - 1].status);
		}

		[Fact]
		public void downloadTellsOfCancelledSelectorAndMissingMirrors()
		{
			download("datfile:a.dat=\r\nmirror:" + httpUrl + "\r\nmirror:" + ftpUrl + "\r\n");
			download("datfile:a.dat=\r\n");
			// Closing the selector without OK is expected to yield Cancelled, and the page without
			// mirrors NoMirrors, with no other message in between.
			Assert.Equal(new[] { DownloadStatusCode.Cancelled, DownloadStatusCode.NoMirrors }, messages.ConvertAll(m => m.status).ToArray());
		}

		[Fact]
		public void uploadPutsEveryFileOnTheFtpMirrorsAndNamesMissingOnes()
		{
			put(game + "/dat", "up.dat", "dat");
			put(game + "/ULM/images", "up.jpg", "image");
			DescriptivePage page = read("datfile:up.dat=\r\nlinkimgfile:up.jpg=\r\nmirror:" + ftpUrl + "\r\nmirror:" + httpUrl + "\r\n");
			closingDialogs(page.uploadVersion);
			Assert.Equal("dat", File.ReadAllText(ftpDir + "/up.dat"));
			Assert.Equal("image", File.ReadAllText(ftpDir + "/up.jpg"));
			Assert.Empty(windows[0].Errors);

			page.sfxFiles.Add("gone.ogg");
			windows.Clear();
			closingDialogs(page.uploadVersion);
			// gone.ogg is listed but absent locally, so it is reported without a transfer,
			// carrying the URI it would have had.
			Assert.Equal(new Uri(ftpUrl + "gone.ogg"), windows[0].Errors[0].URI);
			Assert.Contains("does not exist", windows[0].Errors[0].errormsg);
		}
	}
}

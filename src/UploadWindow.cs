/*
 * A small window that upload code feeds: each upload message goes to uploadCallBack, which updates
 * the labels or the public flags and error list that are left for the caller to read.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace UruLinkbookManager
{
	/// <summary>
	/// Shows the progress of an upload to the mirrors, gathers its failures and lets the user cancel it.
	/// </summary>
	public class UploadWindow : Form
	{
		private Label mirrorLabel = new Label();
		private Label fileLabel = new Label();
		private ProgressBar fileProgress = new ProgressBar();
		/// <summary>
		/// Cancel only sets this flag; nothing in this class stops a transfer.
		/// </summary>
		public bool ShouldCancel = false;
		public bool MirrorFinished = false;
		/// <summary>
		/// Failures stay here across mirrors; nothing in this class clears them or resets
		/// MirrorFinished.
		/// </summary>
		public List<UploadMessage> Errors = new List<UploadMessage>();

		public UploadWindow()
		{
			Text = "Uploading";
			ClientSize = new System.Drawing.Size(400, 130);
			mirrorLabel.SetBounds(10, 10, 380, 20);
			fileLabel.SetBounds(10, 35, 380, 20);
			fileProgress.SetBounds(10, 60, 380, 20);
			Button cancel = new Button();
			cancel.Text = "Cancel";
			cancel.SetBounds(315, 95, 75, 25);
			cancel.Click += delegate { ShouldCancel = true; };
			Controls.AddRange(new Control[] { mirrorLabel, fileLabel, fileProgress, cancel });
		}

		public void updateMirror(int mirror, int count)
		{
			// Counts from zero: mirror 0 of count 2 shows Mirror 1 of 2.
			mirrorLabel.Text = "Mirror " + (mirror + 1) + " of " + count;
		}

		public void uploadCallBack(UploadMessage message)
		{
			if (message.status == UploadStatusCode.MirrorFinished)
				MirrorFinished = true;
			else if (message.status == UploadStatusCode.FileFailed)
				Errors.Add(message);
			else
			{
				fileLabel.Text = message.filename;
				// The bar keeps its default range of 0 to 100, which matches a percentage.
				fileProgress.Value = message.percent;
			}
		}
	}
}

/*
 * Shows the mirrors in a list bound to the caller's BindingList and records which one the user
 * picked.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace UruLinkbookManager
{
	/// <summary>
	/// Lets the user choose the mirror to download from.
	/// </summary>
	public class MirrorSelector : Form
	{
		private ListBox mirrorList = new ListBox();
		private BindingList<Mirror> mirrors;
		/// <summary>
		/// Stays -1 unless OK is pressed, so any other way of closing leaves SelectedMirror null.
		/// </summary>
		public int SelectedIndex = -1;

		public MirrorSelector(BindingList<Mirror> mirrors)
		{
			this.mirrors = mirrors;
			Text = "Select a mirror";
			ClientSize = new System.Drawing.Size(400, 200);
			mirrorList.DataSource = mirrors;
			mirrorList.SetBounds(10, 10, 380, 140);
			Button ok = new Button();
			ok.Text = "OK";
			ok.SetBounds(230, 160, 75, 25);
			ok.Click += delegate
			{
				// Can still be -1 if no row is selected.
				SelectedIndex = mirrorList.SelectedIndex;
				Close();
			};
			Button cancel = new Button();
			cancel.Text = "Cancel";
			cancel.DialogResult = DialogResult.Cancel;
			cancel.SetBounds(315, 160, 75, 25);
			Controls.AddRange(new Control[] { mirrorList, ok, cancel });
			AcceptButton = ok;
			CancelButton = cancel;
		}

		public Mirror SelectedMirror
		{
			get { return SelectedIndex == -1 ? null : mirrors[SelectedIndex]; }
		}
	}
}

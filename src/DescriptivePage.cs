/*
 * Parses a plain-text version page into per-category file lists (dat, SDL, Python, sfx, link
 * images), each paired index-for-index with a list of MD5 sums, plus mirrors and link-in points,
 * and getPageString writes the same line format back out. checkIntegrity and checkFile compare
 * files under ULMConfig.BaseFolder against those sums through the md5Cache shared with the owning
 * book. downloadVersion queues only the files that fail that check onto one chosen mirror and
 * reports progress through the DownloadMessager delegate. uploadVersion pushes the page to each
 * mirror that has an FTP upload address, one mirror at a time.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Threading;

namespace UruLinkbookManager
{
	/// <summary>
	/// Represents a single version of a "descriptive text page" for a specific live age.
	/// </summary>
	public class DescriptivePage
	{
		/// <summary>
		/// Owning book; the constructors also take its md5Cache, so hashes computed for one page
		/// are reused by every page of the same book.
		/// </summary>
		public DescriptiveBook book;
		/// <summary>
		/// Each xxxFiles list pairs with its xxxSums list by position: the sum at index i belongs
		/// to the file at index i, and the parser adds to both together to keep that pairing.
		/// </summary>
		public BindingList<Mirror> mirrors = new BindingList<Mirror>();
		public BindingList<string> datFiles = new BindingList<string>();
		public BindingList<string> datSums = new BindingList<string>();
		public BindingList<string> sdlFiles = new BindingList<string>();
		public BindingList<string> sdlSums = new BindingList<string>();
		public BindingList<string> pythonFiles = new BindingList<string>();
		public BindingList<string> pythonSums = new BindingList<string>();
		public BindingList<string> sfxFiles = new BindingList<string>();
		public BindingList<string> sfxSums = new BindingList<string>();
		public BindingList<string> linkimgFiles = new BindingList<string>();
		public BindingList<string> linkimgSums = new BindingList<string>();
		public int version;
		public string description = "No description";
		/// <summary>
		/// Display label; setVersion keeps it equal to ToString(), so assigning version directly
		/// leaves this stale.
		/// </summary>
		public string Text = "";
		/// <summary>
		/// Never left empty by either constructor: both add a default panel if no link-in point was
		/// given.
		/// </summary>
		public List<LinkPanel> linkInPoints = new List<LinkPanel>();
		public MD5Store md5Cache = new MD5Store();

		private bool downloadCancelled = false;

		/// <summary>
		/// Builds an empty page; version stays 0, so Text becomes "Version 0" until setVersion is
		/// called.
		/// </summary>
		public DescriptivePage(DescriptiveBook book)
		{
			Log.Write("Creating blank page for "+book.agename, "DescriptivePage");
			if (book != null)
			{
				this.book = book;
				md5Cache = book.md5Cache;
			}
			// The default panel uses the book's age name as its description and has no image.
			LinkPanel lip = new LinkPanel(this, "LinkInPointDefault", book.agename, null);
			lip.condition = "(default)";
			linkInPoints.Add(lip);
			Text = "Version " + version;
		}

		/// <summary>
		/// Processes a single descriptive text page, and creates an instance of it
		/// </summary>
		/// <param name="pagedata">The descriptive text page</param>
		public DescriptivePage(string pagedata, DescriptiveBook book)
		{
			// Matches a marker line such as "[version 3]" at the start of any line, ignoring case;
			// setVersion(3) then sets Text to "Version 3". Without a marker the version stays 0.
			Regex markerRegex = new Regex(@"^\[version\s([0-9]*)\]", RegexOptions.Multiline | RegexOptions.IgnoreCase);
			Match match;

			if (book != null)
			{
				this.book = book;
				md5Cache = book.md5Cache;
			}

			match = markerRegex.Match(pagedata);
			if (match.Success)
			{
				setVersion(int.Parse(match.Groups[1].Value));
			}
			Log.Write("Processing descriptive text page " + book.agename + " version " + version, "DescriptivePage");

			// Takes the text after the first "description:" line, up to the line break; the key is
			// case-sensitive here, unlike the other keys, and the default is kept when the line is
			// absent.
			description = getParameterOrDefault(pagedata, "description", description);

			// For "datfile:city.age=q1w2e3==" this gives filename "city.age" and sum "q1w2e3==".
			// Names are limited to letters, digits and . - + _, and sums to base64 characters.
			// "datfile:city.age=" gives an empty sum, which checkFileIntegrity treats as a
			// presence-only check.
			markerRegex = new Regex(@"^datfile\:([0-9a-zA-Z\.\-\+_]*)=([0-9A-Za-z+\/=]*)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
			match = markerRegex.Match(pagedata);
			while (match.Success)
			{
				string filename = match.Groups[1].Value;
				string md5sum = match.Groups[2].Value;
				datFiles.Add(filename);
				datSums.Add(md5sum);
				Log.Write("Adding dat file to list: " + filename, "DescriptivePage");
				match = match.NextMatch();
			}

			markerRegex = new Regex(@"^sdlfile:([0-9a-zA-Z\.\-\+_]*)=([0-9A-Za-z+\/=]*)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
			match = markerRegex.Match(pagedata);
			while (match.Success)
			{
				string filename = match.Groups[1].Value;
				string md5sum = match.Groups[2].Value;
				sdlFiles.Add(filename);
				sdlSums.Add(md5sum);
				Log.Write("Adding SDL file to list: " + filename, "DescriptivePage");
				match = match.NextMatch();
			}

			markerRegex = new Regex(@"^pyfile:([0-9a-zA-Z\.\-\+_]*)=([0-9A-Za-z+\/=]*)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
			match = markerRegex.Match(pagedata);
			while (match.Success)
			{
				string filename = match.Groups[1].Value;
				string md5sum = match.Groups[2].Value;
				pythonFiles.Add(filename);
				pythonSums.Add(md5sum);
				Log.Write("Adding Py  file to list: " + filename, "DescriptivePage");
				match = match.NextMatch();
			}

			markerRegex = new Regex(@"^sfxfile:([0-9a-zA-Z\.\-\+_]*)=([0-9A-Za-z+\/=]*)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
			match = markerRegex.Match(pagedata);
			while (match.Success)
			{
				string filename = match.Groups[1].Value;
				string md5sum = match.Groups[2].Value;
				sfxFiles.Add(filename);
				sfxSums.Add(md5sum);
				Log.Write("Adding sfx file to list: " + filename, "DescriptivePage");
				match = match.NextMatch();
			}

			markerRegex = new Regex(@"^linkimgfile:([0-9a-zA-Z\.\-\+_]*)=([0-9A-Za-z+\/=]*)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
			match = markerRegex.Match(pagedata);
			while (match.Success)
			{
				string filename = match.Groups[1].Value;
				string md5sum = match.Groups[2].Value;
				linkimgFiles.Add(filename);
				linkimgSums.Add(md5sum);
				Log.Write("Adding img file to list: " + filename, "DescriptivePage");
				match = match.NextMatch();
			}

			// A mirror takes everything after "mirror:" up to the first whitespace character.
			markerRegex = new Regex(@"^mirror:([^\s]*)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
			match = markerRegex.Match(pagedata);
			while (match.Success)
			{
				Mirror m = new Mirror(match.Groups[1].Value);
				mirrors.Add(m);
				Log.Write("Adding mirror to list: " + m.ToString(), "DescriptivePage");
				match = match.NextMatch();
			}

			// Three comma-separated fields: "linkinpoint:Spawn,Main courtyard,court.jpg" gives
			// link "Spawn", description "Main courtyard" and image "court.jpg". The middle field
			// may hold any text except commas and line breaks.
			markerRegex = new Regex(@"^linkinpoint:([0-9a-zA-Z\.\-\+_]*),([^,\n\r]*),([0-9a-zA-Z\.\-\+_]*)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
			match = markerRegex.Match(pagedata);
			while (match.Success)
			{
				string link = match.Groups[1].Value, desc = match.Groups[2].Value, img = match.Groups[3].Value;
				LinkPanel lip = new LinkPanel(this, link, desc, img);
				linkInPoints.Add(lip);
				Log.Write("Adding LinkPanel to list: " + lip.ToString(), "DescriptivePage");
				match = match.NextMatch();
			}

			// Unlike the blank-page constructor, this fallback panel gets no "(default)"
			// condition.
			if (linkInPoints.Count == 0)
			{
				LinkPanel lip = new LinkPanel(this, "LinkInPointDefault", book.agename, null);
				linkInPoints.Add(lip);
				Log.Write("Adding a default LinkPanel", "DescriptivePage");
			}

		}

		public void setVersion(int v)
		{
			version = v;
			Text = this.ToString();
		}

		public override string ToString()
		{
			return "Version " + version;
		}

		/// <summary>
		/// Produces the same line format the parsing constructor reads, with CRLF endings, in this
		/// order: version marker, description, the five file categories, link-in points, then
		/// mirrors.
		/// </summary>
		public string getPageString()
		{
			string pagestring = "[version " + version + "]\r\n";
			pagestring += "description:" + description + "\r\n";
			
			for (int i = 0; i < datFiles.Count; i++)
			{
				string md5sum;
				// The check covers the whole category: with 3 dat files and 2 sums, all 3 sums are
				// recomputed from the files on disk and none of the stored ones are used.
				if (datSums.Count != datFiles.Count) // probably an upgrade from a .ulmbook to .rulb,
				{									// may not have md5 sums for files, generate these here
					md5sum = md5Cache.getMD5(ULMConfig.BaseFolder + "/dat/" + datFiles[i]);
				}
				else md5sum = datSums[i];

				pagestring = pagestring + "datfile:" + datFiles[i] + "=" + md5sum + "\r\n";
			}
			for (int i = 0; i < sdlFiles.Count; i++)
			{
				string md5sum;
				if (sdlSums.Count != sdlFiles.Count) // probably an upgrade from a .ulmbook to .rulb,
				{									// may not have md5 sums for files, generate these here
					md5sum = md5Cache.getMD5(ULMConfig.BaseFolder + "/SDL/" + sdlFiles[i]);
				}
				else md5sum = sdlSums[i];

				pagestring = pagestring + "sdlfile:" + sdlFiles[i] + "=" + md5sum + "\r\n";
			}
			for (int i = 0; i < pythonFiles.Count; i++)
			{
				string md5sum;
				if (pythonSums.Count != pythonFiles.Count) // probably an upgrade from a .ulmbook to .rulb,
				{									// may not have md5 sums for files, generate these here
					md5sum = md5Cache.getMD5(ULMConfig.BaseFolder + "/Python/" + pythonFiles[i]);
				}
				else md5sum = pythonSums[i];

				pagestring = pagestring + "pyfile:" + pythonFiles[i] + "=" + md5sum + "\r\n";
			}
			for (int i = 0; i < sfxFiles.Count; i++)
			{
				string md5sum;
				if (sfxSums.Count != sfxFiles.Count) // probably an upgrade from a .ulmbook to .rulb,
				{									// may not have md5 sums for files, generate these here
					md5sum = md5Cache.getMD5(ULMConfig.BaseFolder + "/sfx/" + sfxFiles[i]);
				}
				else md5sum = sfxSums[i];

				pagestring = pagestring + "sfxfile:" + sfxFiles[i] + "=" + md5sum + "\r\n";
			}
			for (int i = 0; i < linkimgFiles.Count; i++)
			{
				string md5sum;
				if (linkimgSums.Count != linkimgFiles.Count) // probably an upgrade from a .ulmbook to .rulb,
				{									// may not have md5 sums for files, generate these here
					md5sum = md5Cache.getMD5(ULMConfig.BaseFolder + "/ULM/images/" + linkimgFiles[i]);
				}
				else md5sum = linkimgSums[i];

				pagestring = pagestring + "linkimgfile:" + linkimgFiles[i] + "=" + md5sum + "\r\n";
			}
			// A panel whose image is null writes nothing after the last comma, because string
			// concatenation turns null into an empty string.
			for (int i = 0; i < linkInPoints.Count; i++)
			{
				LinkPanel linkPoint = linkInPoints[i];
				pagestring += "linkinpoint:" + linkPoint.linkinpoint + "," + linkPoint.description + "," + linkPoint.image + "\r\n";
			}
			for (int i = 0; i < mirrors.Count; i++)
			{
				Mirror m = mirrors[i];
				pagestring = pagestring + "mirror:" + m.downloadaddr + "\r\n";
			}
			return pagestring;
		}

		/// <summary>
		/// Checks the integrity of all dat files from the descriptive text page.
		/// </summary>
		public bool checkIntegrity()
		{
			if (datFiles.Count == 0)
				return false;

			for (int i = 0; i < datFiles.Count; i++)
			{
				// A dat file that fails the check is skipped only when its extension is ".sum"
				// (FileInfo.Extension includes the dot); any other dat failure ends the check with
				// false.
				bool check = checkFileIntegrity(ULMConfig.BaseFolder + "/dat/" + datFiles[i], datSums[i]);
				if (!check)
				{
					FileInfo fi = new FileInfo(ULMConfig.BaseFolder + "/dat/" + datFiles[i]);
					if (fi.Extension == ".sum")
						continue;
					return false;
				}
			}

			// In the other categories every listed file must pass; the first failure returns
			// false.
			for (int i = 0; i < sdlFiles.Count; i++)
			{
				bool check = checkFileIntegrity(ULMConfig.BaseFolder + "/SDL/" + sdlFiles[i], sdlSums[i]);
				if (!check)
					return false;
			}

			for (int i = 0; i < pythonFiles.Count; i++)
			{
				bool check = checkFileIntegrity(ULMConfig.BaseFolder + "/Python/" + pythonFiles[i], pythonSums[i]);
				if (!check)
					return false;
			}

			for (int i = 0; i < sfxFiles.Count; i++)
			{
				bool check = checkFileIntegrity(ULMConfig.BaseFolder + "/sfx/" + sfxFiles[i], sfxSums[i]);
				if (!check)
					return false;
			}

			for (int i = 0; i < linkimgFiles.Count; i++)
			{
				bool check = checkFileIntegrity(ULMConfig.BaseFolder + "/ULM/images/" + linkimgFiles[i], linkimgSums[i]);
				if (!check)
					return false;
			}

			return true;
		}

		/// <summary>
		/// subpath must exactly equal one of the five folder names, with case and the backslash in
		/// "ULM\\images" as written; any other value returns false.
		/// </summary>
		public bool checkFile(string subpath, string filename)
		{
			BindingList<string> filelist;
			BindingList<string> sumlist;
			if (subpath.Equals("dat"))
			{
				filelist = datFiles;
				sumlist = datSums;
			}
			else if (subpath.Equals("SDL"))
			{
				filelist = sdlFiles;
				sumlist = sdlSums;
			}
			else if (subpath.Equals("Python"))
			{
				filelist = pythonFiles;
				sumlist = pythonSums;
			}
			else if (subpath.Equals("sfx"))
			{
				filelist = sfxFiles;
				sumlist = sfxSums;
			}
			else if (subpath.Equals("ULM\\images"))
			{
				filelist = linkimgFiles;
				sumlist = linkimgSums;
			}
			else return false;

			int filenameIndex = -1;
			// Uses the first entry equal to filename (case-sensitive comparison), so its sum is
			// the one checked; a name not on the list returns false.
			for (int i = 0; i < filelist.Count; i++)
			{
				if (filelist[i].Equals(filename))
				{
					filenameIndex = i;
					break;
				}
			}
			if (filenameIndex == -1)
				return false;
			// Builds the path with backslashes, which is why "ULM\\images" is matched with a
			// backslash above.
			return checkFileIntegrity(ULMConfig.BaseFolder + "\\" + subpath + "\\" + filename, sumlist[filenameIndex]);
		}

		/// <summary>
		/// A missing file fails. An empty stored sum accepts any content, and otherwise the cached
		/// hash must equal the stored text exactly, so both must be in the same textual form.
		/// </summary>
		private bool checkFileIntegrity(string filename, string sum)
		{
			if (File.Exists(filename))
			{
				if (sum == "")
					return true;
				string md5sum = md5Cache.getMD5(filename);

				if (md5sum.Equals(sum))
					return true;
				return false;
			}
			return false;
		}

		public void downloadVersion(DownloadMessager d)
		{
			List<string> errors = new List<string>();
			List<HttpStatusCode> httpErrorCodes = new List<HttpStatusCode>();
			List<FtpStatusCode> ftpErrorCodes = new List<FtpStatusCode>();

			Log.Write("Attempting download of " + book.fullname + "(" + book.agename + ") version " + version, "PageDownload");

			// With several mirrors the user picks one in a modal dialog, and with exactly one it
			// is used directly. With none, a NoMirrors message goes straight to the delegate and
			// nothing is downloaded.
			if (mirrors.Count > 0)
			{
				Mirror selectedMirror = null;
				if (mirrors.Count > 1)
				{
					MirrorSelector ms = new MirrorSelector(mirrors);
					Log.Write("Opening mirror selector with " + mirrors.Count + " mirrors", "PageDownload");
					ms.ShowDialog();

					// SelectedIndex -1 means the dialog closed without a choice. A Cancelled
					// message is sent at once, and selectedMirror stays null so no files are
					// queued.
					if (ms.SelectedIndex != -1)
					{
						selectedMirror = ms.SelectedMirror;
						Log.Write("Mirror selected: " + selectedMirror.downloadaddr, "PageDownload");
					}
					else
					{
						Log.Write("Download cancelled from mirror selector", "PageDownload");
						MessageBox.Show("Download Cancelled", "Info", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
						DownloadMessage m = new DownloadMessage(DownloadStatusCode.Cancelled, this);
						selectedMirror = null;
						d(this, m);
					}
				}
				else
				{
					selectedMirror = mirrors[0];
					Log.Write("Selecting only mirror avaliable: " + selectedMirror.downloadaddr, "PageDownload");
				}

				if (selectedMirror != null)
				{
					// Only files that are missing or whose hash differs are queued on the mirror,
					// each with its destination folder, so files that are already correct are not
					// fetched again.
					for (int i = 0; i < datFiles.Count && !downloadCancelled; i++)
					{
						if (!checkFileIntegrity(ULMConfig.BaseFolder + "/dat/" + datFiles[i], datSums[i]))
						{
							selectedMirror.AddFile(datFiles[i], ULMConfig.BaseFolder + "/dat");
							Log.Write("Adding dat file to download list: " + datFiles[i], "PageDownload");
						}
					}
					for (int i = 0; i < sdlFiles.Count && !downloadCancelled; i++)
					{
						if (!checkFileIntegrity(ULMConfig.BaseFolder + "/SDL/" + sdlFiles[i], sdlSums[i]))
						{
							selectedMirror.AddFile(sdlFiles[i], ULMConfig.BaseFolder + "/SDL");
							Log.Write("Adding SDL file to download list: " + sdlFiles[i], "PageDownload");
						}
					}
					for (int i = 0; i < pythonFiles.Count && !downloadCancelled; i++)
					{
						if (!checkFileIntegrity(ULMConfig.BaseFolder + "/Python/" + pythonFiles[i], pythonSums[i]))
						{
							selectedMirror.AddFile(pythonFiles[i], ULMConfig.BaseFolder + "/Python");
							Log.Write("Adding Pyt file to download list: " + pythonFiles[i], "PageDownload");
						}
					}
					for (int i = 0; i < sfxFiles.Count && !downloadCancelled; i++)
					{
						if (!checkFileIntegrity(ULMConfig.BaseFolder + "/sfx/" + sfxFiles[i], sfxSums[i]))
						{
							selectedMirror.AddFile(sfxFiles[i], ULMConfig.BaseFolder + "/sfx");
							Log.Write("Adding sfx file to download list: " + sfxFiles[i], "PageDownload");
						}
					}
					for (int i = 0; i < linkimgFiles.Count && !downloadCancelled; i++)
					{
						if (!checkFileIntegrity(ULMConfig.BaseFolder + "/ULM/images/" + linkimgFiles[i], linkimgSums[i]))
						{
							selectedMirror.AddFile(linkimgFiles[i], ULMConfig.BaseFolder + "/ULM/images");
							Log.Write("Adding img file to download list: " + linkimgFiles[i], "PageDownload");
						}
					}

					// Called even when nothing was queued; the mirror reports the outcome through
					// d, the same delegate used for the cancel and no-mirror messages.
					selectedMirror.StartDownload(d, this);
				}
			}
			else
			{
				Log.Write("No mirrors available for downloading this age", "PageDownload");
				MessageBox.Show("No mirrors available");
				DownloadMessage m = new DownloadMessage(DownloadStatusCode.NoMirrors, this);
				d(this, m);
			}

		}

		private Match getMatch(string data, string regex)
		{
			Regex agenameRegex = new Regex(regex);
			Match match = agenameRegex.Match(data);
			return match;
		}

		private string getParameterOrDefault(string data, string key, string defaultval)
		{
			Regex paramRegex = new Regex("^" + key + ":([^\r\n]*)", RegexOptions.Multiline);
			Match paramMatch = paramRegex.Match(data);
			if (paramMatch.Success)
				return paramMatch.Groups[1].Value;
			else return defaultval;
		}

		/// <summary>
		/// The window is shown non-modally, and this method drives it from the calling thread.
		/// </summary>
		public void uploadVersion()
		{
			UploadWindow w = new UploadWindow();
			w.updateMirror(0, mirrors.Count);
			w.Show();

			// ShouldCancel is checked only between mirrors, so an upload already in progress runs
			// to completion before the loop stops.
			for (int i = 0; i < mirrors.Count && !w.ShouldCancel; i++)
			{
				w.updateMirror(i, mirrors.Count);
				// Mirrors with an empty FTP upload address are skipped but still counted in the
				// progress shown.
				if (!mirrors[i].ftpuploadaddr.Equals(""))
				{
					mirrors[i].StartUpload(new UploadMessager(w.uploadCallBack), this);
					w.MirrorFinished = false;
					// Blocks until the window's upload callback marks this mirror finished.
					// Application.DoEvents keeps the window painting and lets its cancel control
					// set ShouldCancel; the sleep spaces the polls 100 ms apart.
					while (!w.MirrorFinished)
					{
						Application.DoEvents();
						Thread.Sleep(100); // don't want to hog the processor
					}
				}
			}
			w.Close();

			// A cancellation message takes precedence: errors from mirrors that ran before the
			// cancel are not shown.
			if (w.ShouldCancel)
			{
				MessageBox.Show("Upload request cancelled", "Uploads complete", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			} else
			if (w.Errors.Count == 0)
			{
				MessageBox.Show("All uploads completed succesfully", "Uploads complete", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			}
			else
			{
				string errorString = "";
				for (int i = 0; i < w.Errors.Count; i++)
				{
					// Each failure lists its URI with the error text, falling back to the
					// exception's message when the text is empty.
					if (w.Errors[i].errormsg != "")
					{
						errorString = errorString + w.Errors[i].URI.ToString() + " - " + w.Errors[i].errormsg + "\r\n";
					}
					else {
						errorString = errorString + w.Errors[i].URI.ToString() + " - " + w.Errors[i].exception.Message + "\r\n";
					}
				}
				MessageBox.Show("Uploading failed on the following addresses:\r\n" + errorString, "Some uploads failed", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			}
		}
	}
}

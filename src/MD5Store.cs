using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace UruLinkbookManager
{
	/// <summary>
	/// Computes the base64 MD5 sums of files, and keeps them until a file's size or last write time changes.
	/// </summary>
	public class MD5Store
	{
		private Dictionary<string, string> sums = new Dictionary<string, string>();
		private Dictionary<string, string> stamps = new Dictionary<string, string>();

		public string getMD5(string filename)
		{
			FileInfo fi = new FileInfo(filename);
			if (!fi.Exists)
				return "";
			string stamp = fi.Length + "@" + fi.LastWriteTimeUtc.Ticks;
			lock (sums)
			{
				if (!stamps.ContainsKey(filename) || stamps[filename] != stamp)
				{
					using (MD5 md5 = MD5.Create())
					using (FileStream fs = fi.OpenRead())
					{
						sums[filename] = Convert.ToBase64String(md5.ComputeHash(fs));
					}
					stamps[filename] = stamp;
				}
				return sums[filename];
			}
		}
	}
}

using System;
using System.IO;

namespace UruLinkbookManager
{
	/// <summary>
	/// Appends lines to ULM.log in the program's folder.
	/// </summary>
	public static class Log
	{
		private static readonly object fileLock = new object();

		public static void Write(string message, string category)
		{
			string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + category + "] " + message + Environment.NewLine;
			lock (fileLock)
			{
				File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ULM.log"), line);
			}
		}
	}
}

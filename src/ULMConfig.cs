using System.IO;

namespace UruLinkbookManager
{
	/// <summary>
	/// The program's settings.
	/// </summary>
	public static class ULMConfig
	{
		/// <summary>The game's folder, which holds dat, SDL, Python, sfx and ULM/images.</summary>
		public static string BaseFolder = Directory.GetCurrentDirectory();
	}
}

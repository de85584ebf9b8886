/*
 * xUnit tests that read descriptive pages from memory and check them against files written into a
 * fresh temporary game folder. Each test points the static ULMConfig.BaseFolder at its own random
 * folder, so parallel runs are turned off for the assembly.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UruLinkbookManager;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UruLinkbookManager.Tests
{
	/// <summary>
	/// A temporary folder as the game's folder, and pages read for an age called Test.
	/// </summary>
	public abstract class GameFolderTest : IDisposable
	{
		/// <summary>
		/// The folder is not created here; put makes folders as needed, and Dispose deletes the
		/// tree only if one was made.
		/// </summary>
		protected string game = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		public GameFolderTest()
		{
			ULMConfig.BaseFolder = game;
		}

		public void Dispose()
		{
			if (Directory.Exists(game))
				Directory.Delete(game, true);
		}

		/// <summary>Writes a file into a folder and gives its base64 MD5.</summary>
		public static string put(string folder, string name, string content)
		{
			Directory.CreateDirectory(folder);
			// WriteAllText writes UTF-8 without a byte order mark, so the file's bytes are exactly
			// the bytes hashed below.
			File.WriteAllText(Path.Combine(folder, name), content);
			using (MD5 md5 = MD5.Create())
				return Convert.ToBase64String(md5.ComputeHash(Encoding.UTF8.GetBytes(content)));
		}

		public static DescriptivePage read(string pagedata)
		{
			return new DescriptivePage(pagedata, new DescriptiveBook("Test", "Test"));
		}
	}

	/// <summary>
	/// Jobs 1-4: reading and writing pages, checking a version's files.
	/// </summary>
	public class PageTests : GameFolderTest
	{
		[Fact]
		public void readsEveryKindOfLineAndWritesItBack()
		{
			string text = "[version 4]\r\ndescription:An age\r\n" +
				"datfile:a.dat=YQ==\r\ndatfile:b.dat=Yg==\r\nsdlfile:a.sdl=\r\nsdlfile:b.sdl=Yw==\r\n" +
				"pyfile:a.py=ZA==\r\npyfile:b.py=ZQ==\r\nsfxfile:a.ogg=Zg==\r\nsfxfile:b.ogg=Zw==\r\n" +
				"linkimgfile:a.jpg=aA==\r\nlinkimgfile:b.jpg=aQ==\r\n" +
				"linkinpoint:LinkInPointGarden,The garden,a.jpg\r\n" +
				"mirror:http://127.0.0.1/age/\r\nmirror:ftp://127.0.0.1/age/\r\n";
			DescriptivePage page = read(text);
			// The CRLF text must come back unchanged, including a.sdl's empty sum for a file that
			// does not exist locally.
			Assert.Equal(text, page.getPageString());
			Assert.Equal("", page.mirrors[0].ftpuploadaddr);
			Assert.Equal("ftp://127.0.0.1/age/", page.mirrors[1].ftpuploadaddr);
			// Every kind except dat is given a name starting with ..\, and the written page is
			// expected to contain no .. at all.
			Assert.DoesNotContain("..", read("sdlfile:..\\a.sdl=\r\npyfile:..\\a.py=\r\nsfxfile:..\\a.ogg=\r\nlinkimgfile:..\\a.jpg=\r\n").getPageString());
		}

		[Fact]
		public void pageWithoutLinkInPointsAndBlankPageGetTheDefaultOne()
		{
			// Both pages are expected to gain "No description" and a default link-in point named
			// after the book with no image; the blank page writes version 0.
			Assert.Equal("[version 2]\r\ndescription:No description\r\nlinkinpoint:LinkInPointDefault,Test,\r\n", read("[version 2]\r\n").getPageString());
			Assert.Equal("[version 0]\r\ndescription:No description\r\nlinkinpoint:LinkInPointDefault,Test,\r\n", new DescriptivePage(new DescriptiveBook("Test", "Test")).getPageString());
		}

		[Fact]
		public void sumsMissingFromThePageComeFromLocalFiles()
		{
			string sum = put(game + "/dat", "a.dat", "first"), added = put(game + "/dat", "b.dat", "second");
			DescriptivePage page = read("[version 1]\r\ndatfile:a.dat=old\r\n");
			page.datFiles.Add("b.dat");
			// The listed sum "old" for a.dat is expected to give way to the sum of its local
			// content, and b.dat, added with no sum, is expected to get its own sum.
			Assert.Contains("datfile:a.dat=" + sum + "\r\ndatfile:b.dat=" + added + "\r\n", page.getPageString());
		}

		[Fact]
		public void checkIntegrityChecksEveryFileAndSkipsChangedSumFiles()
		{
			string dat = put(game + "/dat", "a.dat", "dat"), sdl = put(game + "/SDL", "a.sdl", "sdl");
			DescriptivePage page = read("datfile:a.dat=" + dat + "\r\nsdlfile:a.sdl=" + sdl + "\r\nlinkimgfile:a.jpg=\r\n");
			Assert.False(page.checkIntegrity());
			put(game + "/ULM/images", "a.jpg", "image");
			Assert.True(page.checkIntegrity());
			put(game + "/SDL", "a.sdl", "damaged");
			Assert.False(page.checkIntegrity());

			put(game + "/dat", "a.sum", "changed");
			page = read("datfile:a.sum=" + dat + "\r\ndatfile:a.dat=" + dat + "\r\nsdlfile:b.sdl=" + sdl + "\r\n");
			// The listed sum for a.sum does not match its content, yet the final assertion expects
			// true once b.sdl exists, so this false rests on b.sdl being missing.
			Assert.False(page.checkIntegrity());
			put(game + "/SDL", "b.sdl", "sdl");
			Assert.True(page.checkIntegrity());
		}

		[Fact]
		public void checkFileChecksOneListedFile()
		{
			string img = put(game + "/ULM/images", "a.jpg", "image");
			put(game + "/Python", "a.py", "damaged");
			DescriptivePage page = read("linkimgfile:a.jpg=" + img + "\r\npyfile:a.py=" + img + "\r\n");
			// Takes a backslash subpath. A listed file with the wrong sum, an unlisted name, or a
			// listed file in the wrong folder are all expected to fail.
			Assert.True(page.checkFile("ULM\\images", "a.jpg"));
			Assert.False(page.checkFile("Python", "a.py"));
			Assert.False(page.checkFile("Python", "b.py"));
			Assert.False(page.checkFile("images", "a.jpg"));
		}
	}
}

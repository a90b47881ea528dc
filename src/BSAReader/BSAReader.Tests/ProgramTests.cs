/*
 * Builds a three-entry archive in a fresh temp folder for each test, then runs the program's entry
 * point with argument arrays and canned console input, checking the captured text and the files
 * written. WriteBsa lays the archive out in the order named in its comment. Run swaps Console
 * input and output around each call and restores them afterwards. Dispose removes the folder along
 * with everything extracted into it.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

// Console is process-wide: the tests must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BSAReader.Tests
{
	/// <summary>
	/// Runs the program through its entry point as a user does, on a small archive built in a temp folder.
	/// </summary>
	public class ProgramTests : IDisposable
	{
		/// <summary>
		/// Backslash-separated names become nested folders on extraction; the first name's bare
		/// file name, probe.nif, is what the lookup tests search for.
		/// </summary>
		private static readonly string[] Names = { "meshes\\m\\probe.nif", "textures\\tx_a.dds", "icons\\i.tga" };
		/// <summary>
		/// Paired by index with Names; lengths 14, 3 and 8 give data offsets 0, 14 and 17.
		/// </summary>
		private static readonly string[] Contents = { "NIF-probe-data", "DDS", "TGA-icon" };

		private string mTempDir;
		private string mBsaFile;

		public ProgramTests()
		{
			mTempDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(mTempDir);
			mBsaFile = Path.Combine(mTempDir, "test.bsa");

			WriteBsa(mBsaFile, Names, Contents);
		}

		private static void WriteBsa(string path, string[] names, string[] contents)
		{
			// signature, hash table offset, file count, size/offset pairs, name offsets, names, hashes, data
			BinaryWriter writer = new BinaryWriter(File.Create(path));
			int namesLength = 0;
			foreach (string name in names) namesLength += name.Length + 1;
			writer.Write(0x100u);
			// Entries times 12 plus names with terminators: for Names this is 3*12 + (19+18+12) =
			// 85, which the listing test expects as the header size.
			writer.Write((uint)(names.Length * 12 + namesLength));
			writer.Write((uint)names.Length);
			int offset = 0;
			foreach (string data in contents)
			{
				writer.Write((uint)data.Length);
				// Offsets count from the start of the data block, not from the start of the file.
				writer.Write((uint)offset);
				offset += data.Length;
			}
			offset = 0;
			foreach (string name in names)
			{
				// Offsets count from the start of the name block and include each earlier
				// terminator, giving 0, 19 and 37 for Names.
				writer.Write((uint)offset);
				offset += name.Length + 1;
			}
			foreach (string name in names) writer.Write(Encoding.ASCII.GetBytes(name + "\0"));
			// Eight zero bytes per entry fill the hash table.
			foreach (string name in names) writer.Write(0UL);
			foreach (string data in contents) writer.Write(Encoding.ASCII.GetBytes(data));
			writer.Close();
		}

		public void Dispose()
		{
			Directory.Delete(mTempDir, true);
		}

		private static string Run(string input, params string[] args)
		{
			TextWriter oldOut = Console.Out;
			TextReader oldIn = Console.In;
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			Console.SetIn(new StringReader(input));
			try
			{
				// The args array is wrapped in an object array so reflection passes it as the
				// single string[] parameter instead of spreading its elements as separate
				// arguments.
				typeof(BSAFile).Assembly.EntryPoint.Invoke(null, new object[] { args });
			}
			finally
			{
				// Restored in finally so an exception from the program doesn't leave later tests
				// writing to the redirected streams.
				Console.SetOut(oldOut);
				Console.SetIn(oldIn);
			}
			return output.ToString();
		}

		[Fact]
		public void NoArgumentsPrintsBannerAndUsage()
		{
			string output = Run("");
			Assert.Contains("BSA File Extractor", output);
			Assert.Contains("-bsa:<filename>", output);
			Assert.Contains("-listfiles", output);
		}

		[Fact]
		public void ListFilesPrintsHeaderSummaryAndEveryName()
		{
			string output = Run("", "-bsa:" + mBsaFile, "-listfiles");
			Assert.Contains("Header size:       85", output);
			Assert.Contains("Files in archive:  3", output);
			foreach (string name in Names) Assert.Contains("\t" + name, output);
			Assert.DoesNotContain("-bsa:<filename>", output);
		}

		[Fact]
		public void BadArgumentsPrintTheErrorAndUsage()
		{
			string notBsa = Path.Combine(mTempDir, "not.bsa");
			// Twelve zero bytes, so the first word is not the 0x100 signature that WriteBsa
			// writes.
			File.WriteAllBytes(notBsa, new byte[12]);
			string output = Run("", "-bsa:" + notBsa, "-listfiles");
			Assert.Contains(notBsa + " is not a recognized BSA file", output);
			Assert.Contains("-bsa:<filename>", output);

			output = Run("", "-listfiles");
			Assert.Contains("The -bsa argument is required", output);
			Assert.Contains("-bsa:<filename>", output);
		}

		[Fact]
		public void ExtractFindsAFileByBareNameOrFullPath()
		{
			string byName = Path.Combine(mTempDir, "byname");
			Run("", "-bsa:" + mBsaFile, "-extract:probe.nif", "-basedir:" + byName);
			Assert.Equal(Contents[0], File.ReadAllText(Path.Combine(byName, "meshes", "m", "probe.nif")));

			string byPath = Path.Combine(mTempDir, "bypath");
			Run("", "-bsa:" + mBsaFile, "-extract:" + Names[0], "-basedir:" + byPath);
			Assert.Equal(Contents[0], File.ReadAllText(Path.Combine(byPath, "meshes", "m", "probe.nif")));

			string output = Run("", "-bsa:" + mBsaFile, "-extract:nothere.nif", "-basedir:" + byPath);
			Assert.Contains("nothere.nif could not be found in the archive", output);
		}

		[Fact]
		public void ExtractAllWritesEveryEntryAtItsOwnPath()
		{
			string baseDir = Path.Combine(mTempDir, "all");
			Run("", "-bsa:" + mBsaFile, "-extractall", "-basedir:" + baseDir);
			for (int i = 0; i < Names.Length; ++i)
			{
				// Splits the archive name on backslashes so the expected path uses the host's
				// separator.
				string extracted = Path.Combine(baseDir, Path.Combine(Names[i].Split('\\')));
				Assert.Equal(Contents[i], File.ReadAllText(extracted));
			}

			string escaping = Path.Combine(mTempDir, "escaping.bsa");
			// The entry name climbs one level above baseDir into mTempDir, and the check below
			// confirms no file landed there.
			WriteBsa(escaping, new string[] { "..\\escaped.txt" }, new string[] { "X" });
			string output = Run("", "-bsa:" + escaping, "-extractall", "-basedir:" + baseDir);
			Assert.Contains("..\\escaped.txt would be extracted outside", output);
			Assert.False(File.Exists(Path.Combine(mTempDir, "escaped.txt")));
		}

		[Fact]
		public void ExtractAsksBeforeOverwriting()
		{
			string baseDir = Path.Combine(mTempDir, "out");
			string target = Path.Combine(baseDir, "meshes", "m", "probe.nif");
			Directory.CreateDirectory(Path.GetDirectoryName(target));
			File.WriteAllText(target, "old");

			// The canned n declines the overwrite prompt, so the old contents must survive; the
			// next run answers y and replaces them.
			string output = Run("n\n", "-bsa:" + mBsaFile, "-extract:probe.nif", "-basedir:" + baseDir);
			Assert.Contains(target + " exists. Overwrite? [y/n]", output);
			Assert.Equal("old", File.ReadAllText(target));

			Run("y\n", "-bsa:" + mBsaFile, "-extract:probe.nif", "-basedir:" + baseDir);
			Assert.Equal(Contents[0], File.ReadAllText(target));
		}
	}
}

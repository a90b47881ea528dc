/*
 * Holds an archive's parsed header and per-file tables and derives layout positions from them:
 * names start after the 12-byte header plus 12 bytes per file, end at HeaderSize + 12, and file
 * data follows 8 further bytes per file.
 */
using System.Text;

namespace BSAReader
{
	public struct BSAHeader
	{
      	public uint HeaderSize;
		public uint FileCount;

		public BSAFileEntry[] fileEntries;
		public string[] fileNames;
		public BSAFileInfo[] fileInfo2;
		
		public uint FilenameTableAbsoluteStart
		{
			get{ return 12 + FileCount*12;}
		}

		public uint FilenameTableAbsoluteEnd
		{
			get{ return HeaderSize + 12;}
		}
		public uint FileDataOffset
		{
			get{ return FilenameTableAbsoluteEnd + FileCount*8;}
		}

		public override string ToString()
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.AppendFormat("Header size:       {0}\n", HeaderSize);
			stringBuilder.AppendFormat("Files in archive:  {0}\n", FileCount);
			return stringBuilder.ToString();
		}
	}
}

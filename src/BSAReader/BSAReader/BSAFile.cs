/*
 * Pairs an archive entry's stored path with its size and absolute offset entry and its info pair,
 * and exposes the name, size and offset that extraction reads.
 */
namespace BSAReader
{
	/// <summary>
	/// BSA virtual file.
	/// </summary>
	public class BSAFile
	{
		
		private BSAFileEntry mFileEntry;
		private BSAFileInfo mFileInfo;
		private string mFilename;

		public string Filename
		{
			get {return this.mFilename;}
		}
		
		public uint FileSize
		{
			get { return this.mFileEntry.FileSize; }
		}

		public uint FileOffset
		{
			get { return this.mFileEntry.FileOffset; }
		}

		public BSAFile(string filename, BSAFileEntry fileEntry, BSAFileInfo fileInfo)
		{
			mFilename = filename;
			mFileEntry = fileEntry;
			mFileInfo = fileInfo;
		}
	}
}

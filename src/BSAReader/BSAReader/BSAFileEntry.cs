/*
 * Size and data offset of one archived file; LoadBsa stores the offset as an absolute position.
 */
namespace BSAReader
{
	public struct BSAFileEntry
	{
		public uint FileSize;
		public uint FileOffset;
	}
}

/*
 * Two raw 32-bit values read for each file from the archive's last per-file table.
 */
namespace BSAReader
{
	public struct BSAFileInfo
	{
		public uint info1;
		public uint info2;
	}
}

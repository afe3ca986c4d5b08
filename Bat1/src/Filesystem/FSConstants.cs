/*
 * Fixed figures for the on-device file store. These are the directory and file count limits, the
 * block size and FAT length, name and note lengths, and the markers used in FAT entries and
 * directory entries.
 */
namespace Bat1.Filesystem
{
    internal static class FSConstants
    {
        internal const int FileDirectorySize = 199;
        internal const int FilesMaximum = 199;
        internal const int FilesystemBlockSize = 64;
        /// <summary>
        /// 1652 FAT entries times 64-byte blocks gives 105728, the value of FilesystemCapacity.
        /// </summary>
        internal const int FatSize = 1652;
        internal const int FilesystemVersion = 48;
        internal const int FilesystemCapacity = 105728;

        internal const int DatasetSize = 25;

        internal const int FileDirectoryNameLength = 15;
        internal const int FileDirectoryNoteLength = 15;

        /// <summary>
        /// A directory entry whose name holds this character is treated as deleted.
        /// </summary>
        internal const char FileDirectoryDeletedFlag = '\0';

        /// <summary>
        /// FAT markers: 0x0000 is an invalid index, 0xfffe ends a chain and 0xffff marks a free
        /// block.
        /// </summary>
        internal const ushort FatInvalidIndex = 0x0000;
        internal const ushort FatEof = 0xfffe;
        internal const ushort FatFree = 0xffff;
    }
}

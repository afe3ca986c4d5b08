/*
 * Filesystem class byte: 0 deleted, 1 first class, 255 matches any class.
 */
namespace Bat1.Filesystem
{
    internal enum FilesystemClass : byte
    {
        Deleted,
        First = 1,
        Wildcard = 255
    }
}

/*
 * Seek origins in the usual order: start, current position, end.
 */
namespace Bat1.Filesystem
{
    public enum FilesystemSeek
    {
        Set,
        Current,
        End
    }
}

/*
 * Directory entry class codes: SDB 1, GRP 2, stored as a byte.
 */
namespace Bat1.Filesystem
{
    public enum ClassType : byte
    {
        SDB = 1,
        GRP
    }
}

/*
 * Gives the character that Go writes as the mode argument of its command.
 */
namespace Syvilin.Bat1.Programmer.Core.LpcProcesor.Enums
{
    public enum StartMode
    {
        Arm = 'A',
        Thumb = 'T'
    }
}

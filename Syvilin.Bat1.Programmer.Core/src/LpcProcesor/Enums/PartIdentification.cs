/*
 * Maps part names to numeric identifiers, comparable with the value that LpcIsp.ReadPartId parses.
 */
namespace Syvilin.Bat1.Programmer.Core.LpcProcesor.Enums
{
    public enum PartIdentification
    {
        LPC2131 = 0x0002ff01,
        LPC2132 = 0x0002ff11,
        LPC2134 = 0x0002ff12,
        LPC2136 = 0x0002ff23,
        LPC2138 = 0x0002ff25
    }
}

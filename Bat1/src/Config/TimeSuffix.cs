namespace Bat1.Config
{
    /// <summary>
    /// Explicit values pin AM to zero and PM to one.
    /// </summary>
    public enum TimeSuffix
    {
        AM = 0x00,
        PM = 0x01
    }
}

namespace Bat1.Config
{
    /// <summary>
    /// Stored as one byte; member order fixes the stored time format.
    /// </summary>
    public enum TimeFormat : byte
    {
        Long24,
        Short12
    }
}

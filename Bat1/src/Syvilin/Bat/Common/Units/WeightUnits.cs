namespace Syvilin.Bat.Common.Units
{
    /// <summary>
    /// Stored as one byte in the units block, in this order.
    /// </summary>
    public enum WeightUnits : byte
    {
        kg,
        g,
        lb
    }
}

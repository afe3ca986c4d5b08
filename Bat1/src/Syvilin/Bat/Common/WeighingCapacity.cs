namespace Syvilin.Bat.Common
{
    /// <summary>
    /// The scale's two weighing ranges: 30 kg (60 lb) and 50 kg (100 lb).
    /// </summary>
    public enum WeighingCapacity
    {
        One,
        Two
    }
}

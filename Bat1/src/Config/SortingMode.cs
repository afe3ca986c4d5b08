namespace Bat1.Config
{
    /// <summary>
    /// Read and written as the first byte of the sorting settings by Sorting80.
    /// </summary>
    public enum SortingMode : byte
    {
        None,
        LightHeavy,
        LightOkHeavy,
        Categorization,
        FleshingScore
    }
}

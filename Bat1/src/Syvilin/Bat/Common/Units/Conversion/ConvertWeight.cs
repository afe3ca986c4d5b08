namespace Syvilin.Bat.Common.Units.Conversion
{
    public static class ConvertWeight
    {
        private const double KilogramsPerPound = 0.45359237;
        private const double KilogramsPerGram = 0.001;

        public static double Convert(double value, WeightUnits from, WeightUnits to)
        {
            // Example: 2 lb to g is 2 × 0.45359237 / 0.001 = 907.18474.
            return value * KilogramsPerUnit(from) / KilogramsPerUnit(to);
        }

        private static double KilogramsPerUnit(WeightUnits units)
        {
            switch (units)
            {
                case WeightUnits.g:
                    return KilogramsPerGram;
                case WeightUnits.lb:
                    return KilogramsPerPound;
                // kg and any undefined byte value fall here and count as one kilogram.
                default:
                    return 1.0;
            }
        }
    }
}

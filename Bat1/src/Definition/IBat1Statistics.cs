/*
 * Uniformity and histogram settings; the histogram has a range form and a step form.
 */
using Bat1.Config;

namespace Bat1.Definition
{
    public interface IBat1Statistics
    {
        byte GetUniformityRange();
        void SetUniformityRange(byte range);
        HistogramMode GetHistogramMode();
        void SetHistogramMode(HistogramMode mode);
        byte GetHistogramRange();
        void SetHistogramRange(byte range);
        int GetHistogramStep();
        void SetHistogramStep(int histogramStep);
    }
}

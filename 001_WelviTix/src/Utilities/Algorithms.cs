using System;

namespace WelviTix.Utilities
{
    /// <summary>
    /// Statistics used by the cell metrics and the thresholds.
    /// </summary>
    public static class Algorithms
    {
        /// <summary>
        /// Reads a sorted array at a fractional position, interpolating linearly between the two
        /// neighbouring values; positions past the ends read the end values.
        /// </summary>
        public static double Interpolate(double[] sorted, double pos)
        {
            if (pos <= 0)
                return sorted[0];
            if (pos >= sorted.Length - 1)
                return sorted[sorted.Length - 1];

            int low = (int)Math.Floor(pos);
            double frac = pos - low;
            return sorted[low] + frac * (sorted[low + 1] - sorted[low]);
        }

        public static double Mean(double[] a, int start, int count)
        {
            double sum = 0.0;
            for (int i = start; i < start + count; i++)
                sum += a[i];
            return sum / count;
        }

        /// <summary>
        /// The second moment about the given mean (population variance).
        /// </summary>
        public static double Variance(double[] a, double mean, int start, int count)
        {
            double sum = 0.0;
            for (int i = start; i < start + count; i++)
                sum += (a[i] - mean) * (a[i] - mean);
            return sum / count;
        }

        /// <summary>
        /// Mean and standard deviation of the values counted in a histogram whose bin index is the
        /// value, leaving out the trimLow lowest and trimHigh highest counts; total is the count
        /// left between them.
        /// </summary>
        public static void HistogramStatistics(float[] bins, ulong total, int trimLow, int trimHigh, out double mean, out double stdev)
        {
            double skip = trimLow;
            double remaining = total;
            double count = 0.0, sum = 0.0, sumSquares = 0.0;

            for (int i = 0; i < bins.Length && remaining > 0; i++)
            {
                double c = bins[i];
                double skipped = Math.Min(c, skip);
                skip -= skipped;
                c = Math.Min(c - skipped, remaining);
                remaining -= c;

                count += c;
                sum += c * i;
                sumSquares += c * i * i;
            }

            mean = count > 0 ? sum / count : 0.0;
            stdev = count > 0 ? Math.Sqrt(Math.Max(0.0, sumSquares / count - mean * mean)) : 0.0;
        }
    }
}

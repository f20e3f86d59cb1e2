/*
 * Summarizes a sliding window of float samples. Merge pushes into a CircularList that drops the
 * oldest sample once full, and ToString scans whatever is held at call time.
 */
namespace VeldeNia.Common
{
    /// <summary>
    /// Minimum, maximum and average of the last windowSize samples merged in.
    /// </summary>
    public class MinMaxAvg
    {
        readonly CircularList<float> window;

        public MinMaxAvg(int windowSize)
        {
            window = new CircularList<float>(windowSize);
        }

        public void Merge(float sample)
        {
            window.Add(sample);
        }

        public void Reset()
        {
            window.Clear();
        }

        public override string ToString()
        {
            if (window.Count == 0)
                return "no samples";
            // Starting min at float.MaxValue and max at the most negative float lets the first
            // sample replace both; for example, samples 2, 5, 3 give min 2, max 5 and avg 3.33.
            float min = float.MaxValue, max = float.MinValue, sum = 0f;
            foreach (float v in window)
            {
                if (v < min) min = v;
                if (v > max) max = v;
                sum += v;
            }
            return string.Format("min {0} max {1} avg {2} ({3} samples)", min, max, sum / window.Count, window.Count);
        }
    }
}

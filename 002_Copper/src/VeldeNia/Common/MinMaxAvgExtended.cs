/*
 * Accumulates float samples into running statistics, one sample per Merge, read back through Sum
 * or ToString.
 */
namespace VeldeNia.Common
{
    /// <summary>
    /// Count, sum, minimum, maximum and average of every sample merged in since the last Clear.
    /// </summary>
    public class MinMaxAvgExtended
    {
        int count;
        float sum;
        float min;
        float max;

        public float Sum { get { return sum; } }

        public void Merge(float sample)
        {
            // On the first sample count is 0, so it sets min and max; the zeros Clear leaves never
            // count: samples 3 then 5 give min 3, max 5.
            if (count == 0 || sample < min) min = sample;
            if (count == 0 || sample > max) max = sample;
            sum += sample;
            count++;
        }

        public void Clear()
        {
            count = 0;
            sum = 0f;
            min = 0f;
            max = 0f;
        }

        public override string ToString()
        {
            // Guards the average's division by count.
            if (count == 0)
                return "no samples";
            return string.Format("n {0} sum {1:0.###} min {2:0.###} max {3:0.###} avg {4:0.###}", count, sum, min, max, sum / count);
        }
    }
}

/*
 * Measures how often Tick is called, using real time since startup, and tracks the shortest and
 * longest gap between consecutive calls.
 */
using UnityEngine;

public class TickCounter
{

  private int count;
  private float firstTime;
  private float lastTime;

  private float minDelta = float.MaxValue;
  private float maxDelta = float.MinValue;

  public void Tick()
  {
    // The first tick only records the start time; gaps are measured from the second tick on, so
    // MinDelta and MaxDelta keep their sentinel values until then.
    if (count == 0)
    {
      firstTime = Time.realtimeSinceStartup;
      lastTime = firstTime;
      ++count;
    }
    else
    {
      var now = Time.realtimeSinceStartup;
      var delta = now - lastTime;
      
      minDelta = Mathf.Min(minDelta, delta);
      maxDelta = Mathf.Max(maxDelta, delta);

      lastTime = now;
      ++count;
    }
  }
  public int Count
  {
    get { return count; }
  }
  public float TickPerSec
  {
    get
    {
      if (count > 1)
      {
        // The rate divides the tick count, not the interval count: 11 ticks over 2 s gives 5.5
        // rather than 5.
        return count / (lastTime - firstTime);
      }
      return 0;
    }
  }

  public float AvgDelta
  {
    get
    {
      float tps = TickPerSec;
      if (tps > 0)
        return 1.0f / tps;
      // -1 signals that fewer than two ticks have been seen.
      return -1;
    }
  }

  public float MinDelta
  {
    get { return minDelta; }
  }
  public float MaxDelta
  {
    get { return maxDelta; }
  }

  public override string ToString()
  {
    return string.Format("TickCounter[Count={0} TickPerSec={1:0.0} MinDelta={2:0.0000} MaxDelta={3:0.0000}]", Count, TickPerSec, minDelta, maxDelta);
  }

  public void Reset()
  {
    count = 0;
    firstTime = 0;
    lastTime = 0;
    minDelta = float.MaxValue;
    maxDelta = float.MinValue;
  }
}

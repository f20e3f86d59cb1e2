/*
 * Holds named stopwatches and one shared tick count, so that timings gathered over many ticks can
 * be reported as totals and as per-tick averages.
 */
using UnityEngine;
using System.Diagnostics;
using System.Text;
using System.Collections.Generic;
using System.Linq;

public class StopwatchCollection
{
  public readonly Dictionary<string, Stopwatch> NameStopwatchMap = new Dictionary<string, Stopwatch>();

  public int Ticks;

  public Stopwatch Get(string name)
  {
    Stopwatch sw;
    // A stopwatch is created on the first request for a name but never started here; the caller
    // starts and stops it.
    if (!NameStopwatchMap.TryGetValue(name, out sw))
    {
      sw = new Stopwatch();
      NameStopwatchMap[name] = sw;
    }

    return sw;
  }

  /// <summary>
  /// Reset zeroes each stopwatch but keeps its name in the map.
  /// </summary>
  public void Reset()
  {
    foreach (var it in NameStopwatchMap)
    {
      it.Value.Reset();
    }

    Ticks = 0;
  }

  public void IncTick()
  {
    Ticks++;
  }

  public void Dump(StringBuilder output)
  {
    output.AppendLine("----------");
    output.AppendFormat("ticks: {0}\n", Ticks);
    foreach (var it in NameStopwatchMap.OrderByDescending(it => it.Value.ElapsedMilliseconds))
    {
      var elapsed = it.Value.ElapsedMilliseconds;
      // The per-tick figure uses integer division, so 250 ms over 100 ticks prints 2; with zero
      // ticks it prints 0 instead of dividing.
      output.AppendFormat("{0}: {1} ms total {2} ms per tick\n", it.Key, elapsed, Ticks > 0 ? elapsed / Ticks : 0);
    }
  }
}

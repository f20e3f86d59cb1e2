/*
 * Collects the frame, update and fixed-step times that a PerfMonitor reports until the summed
 * frame time exceeds the period, then raises OnPeriod and starts a new period. Creating a PerfView
 * registers it with the monitor.
 */
using System.Collections.Generic;

public class PerfView
{
    public PerfMonitor perfMonitor;

    public float periodDuration = 1.0f;
    public float worstFrameInPeriod;

    public List<float> allFramesInPeriod = new List<float>(600);
    public List<float> allUpdateTimesInPeriod = new List<float>(600);
    public List<float> allFixedTimesInPeriod = new List<float>(600);

    public System.Action<PerfView> OnPeriod;

    int lastPeriodFrameCount;
    float periodAccumulator;

    public PerfView( PerfMonitor monitor, float periodDuration )
    {
        perfMonitor = monitor;
        perfMonitor.views.Add( this );
        this.periodDuration = periodDuration;
    }

    public int framesInPeriod
    {
        get { return perfMonitor.frameCount - lastPeriodFrameCount; }
    }

    public float fpsSoFar
    {
        get { return framesInPeriod / periodAccumulator; }
    }

    public void ResetPeriod()
    {
        worstFrameInPeriod = -1;
        lastPeriodFrameCount = perfMonitor.frameCount;
        allFramesInPeriod.Clear();
        allUpdateTimesInPeriod.Clear();
        allFixedTimesInPeriod.Clear();
    }

    public void Update( float lastFrameTime, float lastUpdateTime, List< float > fixedTimes )
    {
        allFramesInPeriod.Add( lastFrameTime );
        allUpdateTimesInPeriod.Add( lastUpdateTime );
        allFixedTimesInPeriod.AddRange( fixedTimes );
        if ( lastFrameTime > worstFrameInPeriod )
            worstFrameInPeriod = lastFrameTime;

        periodAccumulator += lastFrameTime;
        // The overshoot carries into the next period. With periodDuration 1.0 and 0.3 s frames,
        // the fourth frame brings the total to 1.2, OnPeriod fires, and 0.2 remains. OnPeriod sees
        // the full lists before ResetPeriod clears them, and the reset leaves the accumulator
        // alone.
        if ( periodAccumulator > periodDuration )
        {
            periodAccumulator -= periodDuration;
            if ( OnPeriod != null )
                OnPeriod( this );
            ResetPeriod();
        }
    }
}

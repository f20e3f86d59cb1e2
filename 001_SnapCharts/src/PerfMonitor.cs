/*
 * Times each frame with stopwatches and passes the results to registered PerfView objects. One
 * stopwatch restarts at the start of every Update and is read in LateUpdate (update time),
 * OnPostRender (graphics time) and the next Update (full frame time). A second stopwatch restarts
 * in FixedUpdate and is read once per fixed step when the companion component's FixedUpdate calls
 * FixedUpdateEndOfFrame. Update publishes the previous frame's figures, feeds the views, and then
 * clears the fixed-step times.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using GC = System.GC;

[RequireComponent( typeof( PerfMonitorEndOfFrame ) )]
public class PerfMonitor : MonoBehaviour
{
    public float lastFrameTime;
    public float lastUpdateTime;
    public float lastFixedTime;
    public float lastGraphicsTime;
    public bool lastFrameWasGC;
    public int frameCount;

    /// <summary>
    /// Holds one duration per fixed step since the last Update, so a frame can have zero, one or
    /// several entries.
    /// </summary>
    public List<float> m_fixedTimes = new List<float>( 10 );

    public List< PerfView > views = new List< PerfView >();

    public static PerfMonitor Instance;

    float currentUpdateTime;
    float currentGraphicsTime;

    Stopwatch m_updateStopwatch;
    Stopwatch m_fixedStopwatch;

    float lastFrameUsedHeap;
    bool applicationHasFocus = true;

    void Awake()
    {
        m_updateStopwatch = Stopwatch.StartNew();
        m_fixedStopwatch = Stopwatch.StartNew();
        Instance = this;
        frameCount = 0;
    }

    void OnApplicationFocus( bool focus )
    {
        applicationHasFocus = focus;
    }

    void Update()
    {
        using ( AnomalyScript.Detector.Block( "PerfMonitor.Update" ) )
        {
            lastFrameTime = (float) m_updateStopwatch.Elapsed.TotalSeconds;
            if ( m_fixedTimes.Count > 0 )
                lastFixedTime = m_fixedTimes[ m_fixedTimes.Count - 1 ];
            lastUpdateTime = currentUpdateTime;
            lastGraphicsTime = currentGraphicsTime;

            float nowHeap = GC.GetTotalMemory(false);
            // A drop in the managed heap since the last frame is taken as a sign that a garbage
            // collection ran.
            if (nowHeap < lastFrameUsedHeap)
                lastFrameWasGC = true;
            else
                lastFrameWasGC = false;
            lastFrameUsedHeap = nowHeap;

            ++frameCount;
            m_updateStopwatch.Reset();
            m_updateStopwatch.Start();

            // frameCount still goes up while the app is unfocused, so views count those frames in
            // framesInPeriod even though their times are not recorded.
            if ( applicationHasFocus )
            {
                for ( int i = 0; i < views.Count; ++i )
                    views[ i ].Update( lastFrameTime, lastUpdateTime, m_fixedTimes );
            }

            m_fixedTimes.Clear();
        }
    }

    void FixedUpdate()
    {
        m_fixedStopwatch.Reset();
        m_fixedStopwatch.Start();
    }

    public void FixedUpdateEndOfFrame()
    {
        var lastFixedTime = (float) m_fixedStopwatch.Elapsed.TotalSeconds;
        m_fixedTimes.Add( lastFixedTime );
    }

    void LateUpdate()
    {
        currentUpdateTime = (float) m_updateStopwatch.Elapsed.TotalSeconds;
    }

    void OnPostRender()
    {
        currentGraphicsTime = (float) m_updateStopwatch.Elapsed.TotalSeconds;
    }
}

/*
 * Queues fifteen actions from a pool thread and expects none to run until a frame, then ten on the
 * first frame and the other five on the second.
 */
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

// The engine stand-in has one scene per process: tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MainThreadDispatcherTests
{
    [Fact]
    public void WorkQueuedFromAnotherThreadRunsOnTheFrameLoopTenAFrame()
    {
        var go = new GameObject("dispatcher");
        go.AddComponent<MainThreadDispatcher>();
        int ran = 0;
        Task.Run(() => { for (int i = 0; i < 15; i++) MainThreadDispatcher.DispatchOnMain(() => ran++); }).Wait();
        Assert.Equal(0, ran);

        FrameLoop.Frame();
        Assert.Equal(10, ran);
        FrameLoop.Frame();
        Assert.Equal(15, ran);
        // The last frame lets the destroyed object go before the next test.
        Object.Destroy(go);
        FrameLoop.Frame();
    }
}

/*
 * Tests two library helpers. An auto-despawn effect spawned under a holder's parent must survive
 * that parent being despawned, then go back to its pool once its lifetime passes. A mutex task
 * whose work faults at once must pass on the fault and release the mutex. FrameLoop.Frame advances
 * the frames that drive despawning.
 */
using System.Threading;
using PathologicalGames;
using UnityEngine;
using Xunit;

public class LibsTests
{
    [Fact]
    public void TimedEffectLeavesItsHolderAndGoesBackToItsPoolAfterItsLifetime()
    {
        var prefab = new GameObject("Spark");
        prefab.SetActive(false);
        prefab.AddComponent<AutoDespawn>().lifetime = 0.05f;
        var poolObject = new GameObject("PFX");
        // The pool object stays inactive until its preload list holds the prefab, then is switched
        // on.
        poolObject.SetActive(false);
        var pool = poolObject.AddComponent<SpawnPool>();
        pool.preloadPrefabs.Add(prefab.transform);
        poolObject.SetActive(true);
        var parent = new GameObject("Plane");
        var holder = new AutoDespawnHolder { Parent = parent.transform };

        holder.SpawnAutoDespawnEffect("PFX", "Spark");
        var effect = parent.transform.GetChild(0);
        Assert.True(pool.IsSpawned(effect));

        // the parent going back to its pool first must not take the effect along
        holder.OnParentDespawn();
        Assert.Null(effect.parent);
        Assert.True(effect.gameObject.activeSelf);

        FrameLoop.Frame();
        // Sleeping 100 ms overshoots the 0.05 s lifetime, and the next frame despawns the effect.
        Thread.Sleep(100);
        FrameLoop.Frame();
        Assert.False(pool.IsSpawned(effect));
        Assert.False(effect.gameObject.activeSelf);
        // Despawning reparents the effect under the pool object.
        Assert.Same(poolObject.transform, effect.parent);

        Object.Destroy(poolObject);
        Object.Destroy(parent);
        Object.Destroy(prefab);
        FrameLoop.Frame();
    }

    [Fact]
    public void AnAccountTaskThatFailsAtOnceFailsItsResultAndFreesTheMutex()
    {
        var mutex = new MutexUTask();
        var failed = mutex.Block(() => UTask.CreateFaulted(new System.Exception("no")));
        Assert.True(failed.IsFaulted);
        Assert.Equal("no", failed.Fault.Message);
        // A second Block completing shows the failed one released the mutex.
        Assert.True(mutex.Block(() => UTask.CreateCompleted()).IsCompleted);
    }
}

/*
 * Exercises the shared helpers one behaviour per test, from logging, caches and colour parsing to
 * messaging, buffered prefs, seeded randomness, angle maths, pooling, list helpers and background
 * work. Jot, Messenger and the background worker keep static state, so those tests either restore
 * it or work around it. Jot is reinitialized in a finally block. Messenger listeners hang on a
 * GameObject that is destroyed before the last check. The worker's result only appears once
 * FrameLoop.Frame runs the queued main-thread work. Several checks depend on the exact order of
 * calls, traced with their numbers below.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using VeldeNia.Common;
using Xunit;
using Object = UnityEngine.Object;

public class CommonTests
{
    /// <summary>
    /// A tag is off until SetMsgEnabled turns it on. Msg prints the bracketed tag and then each
    /// argument separated by spaces. The threaded Unity log event is hooked as well, so what
    /// reaches the console can be compared with what reaches Jot.Callbacks.
    /// </summary>
    [Fact]
    public void JotDropsMsgOfTagsNotEnabledAndHandsEveryLineToCallbacksWhateverTheConsoleLevel()
    {
        var lines = new List<string>();
        var types = new List<LogType>();
        var console = new List<string>();
        Application.LogCallback onConsole = (msg, stack, type) => console.Add(msg);
        // Removed again in the finally block, so a failing assertion never leaves this handler
        // attached for later tests.
        Application.logMessageReceivedThreaded += onConsole;
        try
        {
            // Starts Jot from its initial state; the finally block calls Initialize again so the
            // enabled tag and the added callback do not outlast this test.
            Jot.Initialize();
            Jot.Callbacks += (msg, stack, type) => { lines.Add(msg); types.Add(type); };

            // The audit tag is not enabled yet, so this line is dropped before any callback sees
            // it and lines stays empty.
            Jot.Msg("audit", "flushed", 3);
            Assert.Empty(lines);

            Jot.SetMsgEnabled("audit", true);
            Jot.MinDebugLogLevel = Jot.LogLevel.INFO;
            // The explicit null argument prints as the word null, giving "[audit] flushed 3 null".
            Jot.Msg("audit", "flushed", 3, null);
            // Warn joins its two arguments with a space and is the only entry reported as
            // LogType.Warning.
            Jot.Warn<string, string>("No player found named", "bob");
            Jot.Out(LogVerbosity.Low, "Loading binary");
            Jot.SetMsgEnabled("audit", false);
            // With the tag disabled again this line is dropped, which is why three entries are
            // expected rather than four.
            Jot.Msg("audit", "dropped again");

            Assert.Equal(new[] { "[audit] flushed 3 null", "No player found named bob", "Loading binary" }, lines);
            Assert.Equal(new[] { LogType.Log, LogType.Warning, LogType.Log }, types);
            // Below INFO only the callbacks see the line; the console gets the warning alone.
            Assert.Equal(new[] { "No player found named bob" }, console);
        }
        finally
        {
            Application.logMessageReceivedThreaded -= onConsole;
            Jot.Initialize();
        }
    }

    [Fact]
    public void CircularListKeepsTheNewestAndWrapsAroundAfterDequeue()
    {
        // Capacity 3: adding 1 to 5 overwrites the oldest entries and leaves 3, 4, 5. Index 0 is
        // the oldest entry and Count - 1 the newest.
        var list = new CircularList<int>(3);
        for (int i = 1; i <= 5; i++)
            list.Add(i);
        Assert.Equal(new[] { 3, 4, 5 }, list);
        Assert.Equal(3, list[0]);
        Assert.Equal(5, list[list.Count - 1]);

        // Dequeue takes from the oldest end, so 3 comes out and 4, 5 remain. Adding 6 fills the
        // freed slot and adding 7 overwrites 4, so enumeration gives 5, 6, 7 across the wrapped
        // storage.
        Assert.Equal(3, list.Dequeue());
        list.Add(6);
        list.Add(7);
        Assert.Equal(new[] { 5, 6, 7 }, list);
        // Index 3 is one past the last of the three items and throws rather than reading storage.
        Assert.Throws<ArgumentOutOfRangeException>(() => list[3]);

        list.Clear();
        // An empty list refuses to Dequeue instead of returning a default.
        Assert.Throws<InvalidOperationException>(() => list.Dequeue());
    }

    /// <summary>
    /// Records every key GenerateValue is asked for, so the test can see which Get calls missed the
    /// cache; the value is the key upper-cased.
    /// </summary>
    class CountingCache : ExpiringCache<string, string>
    {
        public readonly List<string> Generated = new List<string>();
        public CountingCache(int capacity) : base(capacity) { }
        public override string GenerateValue(string key) { Generated.Add(key); return key.ToUpper(); }
    }

    [Fact]
    public void ExpiringCacheForgetsTheLeastRecentlyUsedKeyBeyondItsCapacity()
    {
        // Capacity 2, traced: a misses, b misses, a hits and becomes the newest, c misses and
        // evicts b as least recently used, a hits, b misses again and evicts c. The misses are
        // therefore a, b, c, b.
        var cache = new CountingCache(2);
        Assert.Equal("A", cache.Get("a"));
        cache.Get("b");
        cache.Get("a");
        cache.Get("c");
        cache.Get("a");
        cache.Get("b");
        Assert.Equal(new[] { "a", "b", "c", "b" }, cache.Generated);
    }

    [Fact]
    public void HexColorCacheAndHexToColorAgreeOnRrggbb()
    {
        // Channels 1, 0.5 and 0 come out as ff, 80 and 00, in lower case with no leading hash and
        // no alpha.
        Assert.Equal("ff8000", HexColorCache.Instance.Get(new Color(1f, 0.5f, 0f)));
        // Eight digits with a leading # carry alpha as the last pair, so 80 reads back as 128.
        Color32 c = "#ff800080".HexToColor().Value;
        Assert.Equal(new byte[] { 255, 128, 0, 128 }, new[] { c.r, c.g, c.b, c.a });
        // Six digits mean opaque, so alpha is 255.
        Assert.Equal(255, ((Color32)"ff8000".HexToColor().Value).a);
        // Four digits and non-hex characters both give null instead of throwing.
        Assert.Null("ff80".HexToColor());
        Assert.Null("gg8000".HexToColor());
    }

    [Fact]
    public void MessengerDeliversByNameAndArgumentTypesAndDropsListenersOfDestroyedOwners()
    {
        // The first and third listeners are owned by this GameObject; the listener with a null
        // owner is unaffected when the object is destroyed below.
        var owner = new GameObject("listener");
        var got = new List<string>();
        Messenger.AddListener("test.update", owner, () => got.Add("owned"));
        Messenger.AddListener("test.update", null, () => got.Add("unowned"));
        // Listeners are matched by name and argument types. This one takes string, bool, string,
        // so the single-string broadcast of test.done below reaches nothing.
        Messenger.AddListener<string, bool, string>("test.done", owner, (id, faulted, error) => got.Add(id + faulted + error));

        Messenger.Broadcast("test.update");
        // The bool is concatenated as True, giving t1Trueboom.
        Messenger.Broadcast("test.done", "t1", true, "boom");
        Messenger.Broadcast<string>("test.done", "wrong shape");
        Assert.Equal(new[] { "owned", "unowned", "t1Trueboom" }, got);

        got.Clear();
        // Object.Destroy is deferred in Unity, so a frame runs before broadcasting. Afterwards
        // both owned listeners are gone and only the unowned one fires.
        Object.Destroy(owner);
        FrameLoop.Frame();
        Messenger.Broadcast("test.update");
        Messenger.Broadcast("test.done", "t2", false, "");
        Assert.Equal(new[] { "unowned" }, got);
    }

    [Fact]
    public void PlayerPrefsCacheWritesChangesAndDeletionsToPlayerPrefsOnlyOnSave()
    {
        var prefs = PlayerPrefsCache.Instance;
        // A fresh key per run keeps values left in the real PlayerPrefs by earlier runs from
        // deciding the HasKey checks.
        string key = "CommonTests." + Guid.NewGuid().ToString("N");
        prefs.SetInt(key, 7);
        Assert.Equal(7, prefs.GetInt(key));
        // Cached values keep their type: an int stored under the key reads through GetString as
        // the given default.
        Assert.Equal("none", prefs.GetString(key, "none"));
        // SetInt only touches the cache; PlayerPrefs sees nothing until Save.
        Assert.False(PlayerPrefs.HasKey(key));

        prefs.Save();
        Assert.Equal(7, PlayerPrefs.GetInt(key));

        // DeleteKey is buffered the same way. The cache forgets the key at once, while PlayerPrefs
        // keeps it until the next Save.
        prefs.DeleteKey(key);
        Assert.False(prefs.HasKey(key));
        Assert.Equal(-1, prefs.GetInt(key, -1));
        Assert.True(PlayerPrefs.HasKey(key));
        prefs.Save();
        Assert.False(PlayerPrefs.HasKey(key));
    }

    [Fact]
    public void RngRepeatsForTheSameSeedsAndItsDrawsStayInBounds()
    {
        // Generators from the same seed pair stay in lockstep only while they make the same calls,
        // so b also draws a float each round. The swapped pair must give a different sequence.
        Rng a = Rng.Create(5, 9);
        Rng b = Rng.Create(5, 9);
        Rng other = Rng.Create(9, 5);
        var drawsA = new List<int>();
        var drawsOther = new List<int>();
        for (int i = 0; i < 200; i++)
        {
            // The upper bound is exclusive: GetNext(3, 10) yields 3 to 9, and over 200 draws all
            // seven values appear.
            int v = a.GetNext(3, 10);
            Assert.InRange(v, 3, 9);
            Assert.Equal(v, b.GetNext(3, 10));
            drawsA.Add(v);
            drawsOther.Add(other.GetNext(3, 10));
            float f = a.GetNextFloat();
            Assert.True(f >= 0f && f < 1f);
            b.GetNextFloat();
        }
        Assert.NotEqual(drawsA, drawsOther);
        Assert.Equal(7, new HashSet<int>(drawsA).Count);

        // Clone copies the current state, so the next draws of both match.
        Rng copy = a.Clone();
        Assert.Equal(a.GetNextUint(), copy.GetNextUint());
    }

    [Fact]
    public void PickRandomWeightedNeverPicksWeightlessItemsAndShuffleKeepsEveryItem()
    {
        Rng rng = Rng.Create(1);
        // Zero and negative weights are never chosen. Between weights 1 and 3 the heavier item
        // gets about three times the picks, and 4000 draws hold that ratio within 2.5 to 3.5.
        var weights = new[] { 0f, 1f, 3f, -2f };
        var indexes = new[] { 0, 1, 2, 3 };
        var counts = new int[4];
        for (int i = 0; i < 4000; i++)
            counts[indexes.PickRandomWeighted(ix => weights[ix], ref rng)]++;
        Assert.Equal(0, counts[0]);
        Assert.Equal(0, counts[3]);
        Assert.InRange(counts[2] / (float)counts[1], 2.5f, 3.5f);
        // When every weight is zero there is nothing to pick, and the result is null.
        Assert.Null(new[] { "x" }.PickRandomWeighted(item => 0f, ref rng));

        var list = new List<int> { 1, 2, 3, 4, 5, 6 };
        Rng r1 = Rng.Create(3), r2 = Rng.Create(3);
        var copy = new List<int>(list);
        // The same seed gives the same permutation; sorting afterwards shows that no item was lost
        // or duplicated.
        list.ShuffleInPlace(ref r1);
        copy.ShuffleInPlace(ref r2);
        Assert.Equal(list, copy);
        list.Sort();
        Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, list);
    }

    [Fact]
    public void AnglesNormalizeIntoHalfOpenRanges()
    {
        // NormalizeAngle maps into [-180, 180): 180 becomes -180, 190 becomes -170, -190 becomes
        // 170 and 720 becomes 0. NormalizeAngle0To360 maps into [0, 360), so -90 gives 270 and 360
        // gives 0.
        Assert.Equal(-180f, MathPlus.NormalizeAngle(180f));
        Assert.Equal(-170f, MathPlus.NormalizeAngle(190f));
        Assert.Equal(170f, (-190f).NormalizeAngle());
        Assert.Equal(0f, MathPlus.NormalizeAngle(720f));
        Assert.Equal(270f, MathPlus.NormalizeAngle0To360(-90f));
        Assert.Equal(0f, MathPlus.NormalizeAngle0To360(360f));

        Vector2 center = Vector2.zero;
        float radius = 1f;
        // The unit circle at the origin reaches from x = -1 to 1. Taking in (3, 0) makes it span
        // -1 to 3, so the radius becomes 2 and the centre moves to (1, 0).
        MathPlus.ExtendCircleToContainPoint(ref center, ref radius, new Vector2(3f, 0f));
        Assert.Equal(2f, radius);
        Assert.Equal(new Vector2(1f, 0f), center);
    }

    [Fact]
    public void ObjectPoolHandsBackWhatWasPutUpToItsLimit()
    {
        int made = 0;
        // The factory counts how many lists it creates; the pool keeps at most one unused item.
        var pool = new ObjectPool<List<int>>(() => { made++; return new List<int>(); }, 1);
        var first = pool.Get();
        var second = pool.Get();
        pool.Put(first);
        // With first already held, putting second goes past the limit of 1 and it is not kept. So
        // CountUnused stays 1, Get hands back first, and only two lists were ever made.
        pool.Put(second);
        Assert.Equal(1, pool.CountUnused);
        Assert.Same(first, pool.Get());
        Assert.Equal(2, made);

        List<int> kept = second;
        // TryToGet fills only a null reference; a non-null one is left unchanged and false is
        // returned.
        Assert.False(pool.TryToGet(ref kept));
        Assert.Same(second, kept);
        List<int> empty = null;
        Assert.True(pool.TryToGet(ref empty));
        Assert.NotNull(empty);

        // Even with no factory and a negative limit, Get still returns a list.
        Assert.NotNull(new ObjectPool<List<int>>(null, -1).Get());
    }

    [Fact]
    public void ListAndDictionaryHelpersKeepTheirContracts()
    {
        var list = new List<string> { "a", "b", "c", "d" };
        // Removal moves the last item into the removed slot. Removing b at index 1 from a, b, c, d
        // leaves a, d, c. Removing a by value then moves c to the front, giving c, d, and a
        // missing value returns false.
        list.QuickRemoveWithChangedOrder(1);
        Assert.Equal(new[] { "a", "d", "c" }, list);
        Assert.True(list.QuickRemoveWithChangedOrder("a"));
        Assert.False(list.QuickRemoveWithChangedOrder("x"));
        Assert.Equal(new[] { "c", "d" }, list);

        var window = new List<int> { 1, 2, 3 };
        // Appending 4 at length 3 drops the oldest item, 1.
        window.FixedLengthAppend(4, 3);
        Assert.Equal(new[] { 2, 3, 4 }, window);
        IList<int> cargo = new List<int> { 1, 2, 3 };
        // ResizeTo pads with default values when growing and drops the tail when shrinking.
        cargo.ResizeTo(5);
        Assert.Equal(new[] { 1, 2, 3, 0, 0 }, cargo);
        cargo.ResizeTo(1);
        Assert.Equal(new[] { 1 }, cargo);

        var counts = new Dictionary<string, int>();
        // IncValue starts a missing key at zero and adds 1 unless given another amount, so kills
        // reaches 3. GetDefault returns the given default for a missing key.
        counts.IncValue("kills");
        counts.IncValue("kills", 2);
        Assert.Equal(3, counts.GetDefault("kills"));
        Assert.Equal(-1, counts.GetDefault("deaths", -1));
    }

    [Fact]
    public void BackgroundWorkHandsItsResultBackOnTheFrameLoop()
    {
        int workerThread = -1, resultThread = -1;
        bool queued = false;
        // The work runs on a worker thread; QueueForMainThread holds the callback until
        // FrameLoop.Frame runs it on the calling thread.
        VeldeNia.Common.BackgroundWorker.ThreadWorker.QueueWork(worker =>
        {
            workerThread = Thread.CurrentThread.ManagedThreadId;
            worker.QueueForMainThread(() => resultThread = Thread.CurrentThread.ManagedThreadId);
            queued = true;
        });

        var clock = Stopwatch.StartNew();
        // Volatile.Read is used because queued is written by the worker thread; the 5-second cap
        // keeps a stalled worker from hanging the test.
        while (!Volatile.Read(ref queued) && clock.ElapsedMilliseconds < 5000)
            Thread.Sleep(5);
        Assert.True(queued);
        // No frame has run yet, so the queued callback has not run and resultThread is still -1.
        Assert.Equal(-1, resultThread);
        FrameLoop.Frame();
        Assert.Equal(Thread.CurrentThread.ManagedThreadId, resultThread);
        Assert.NotEqual(resultThread, workerThread);
    }
}

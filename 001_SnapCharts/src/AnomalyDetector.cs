/*
 * Times nested, named code blocks each frame and, when a caller-supplied test flags a frame as
 * anomalous, logs the heaviest chain of blocks along with heap and update-count context. Callers
 * wrap code in Block, whose TimeBlock records its stack path and start tick on the frame
 * stopwatch, then on Dispose files itself into completedBlocks and pops currentStack. Tick must
 * run once per frame: it stops the stopwatch and runs the test. On an anomaly it folds completed
 * blocks into a tree and prints the path of largest sums; in either case it then returns blocks
 * and arrays to their pools and restarts timing. TimeBlocks come from a static pool shared by all
 * detectors, while stack arrays come from a per-detector pool keyed by length.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using VeldeNia.Common;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// This allows for basic performance profiling and regression detection
/// that gets output to the log anytime we detect a frame that runs really slow.
/// </summary>
public class AnomalyDetector {
	/// <summary>
	/// Gates the log lines printed when either pool has to grow.
	/// </summary>
	public static bool VERBOSE = false;

	public static bool IsDisabledPermanently = false;
	public static bool IsDisabledTemporarily = false;
	/// <summary>
	/// Block checks this and hands out the no-op disposable, and Tick checks it before writing the
	/// anomaly log line.
	/// </summary>
	public static bool IsDisabled {
		get { return IsDisabledPermanently || IsDisabledTemporarily; }
	}

	/// <summary>
	/// Block stops pushing once currentStack holds this many ids, so stack arrays are at most this
	/// long and deeper blocks go untimed.
	/// </summary>
	public static int MaxProfilingDepth = 10;
	public static double WarnErrorThresholdMs = 150d;
	public static double ReportErrorThresholdMs = 400d;

	private EntityHandler.Stats serverStats = new EntityHandler.Stats();
	private EntityHandler.Stats clientStats = new EntityHandler.Stats();

	/// <summary>
	/// Heap size read at the previous Tick; starting at 0 means the first Tick can never report a
	/// collection.
	/// </summary>
	private long lastFrameUsedHeap = 0;

	/// <summary>
	/// Takes the frame time in seconds and whether the heap shrank; when null, no frame counts as
	/// anomalous.
	/// </summary>
	private Func<double, bool, bool> isAnomalousFrame;

	/// <summary>
	/// Returned when nothing is timed; its Dispose leaves currentStack alone, which matches Block
	/// not pushing in that case.
	/// </summary>
	private Nop nop = new Nop();
	private UnitySample unitySample = new UnitySample();

	private class Nop : IDisposable {
		public Nop() {
			// .. nop
		}

		public void Dispose() {
			// .. nop
		}
	}

	private class UnitySample : IDisposable {

		public UnitySample() {
			// .. nop
		}

		public void Begin(string id) {
			// .. nop
		}

		public void Dispose() {
			// .. nop
		}
	}

	/// <summary>
	/// Ticks come from the owning detector's frame stopwatch, which Tick resets, so both values are
	/// relative to the start of the frame.
	/// </summary>
	private class TimeBlock : IDisposable {
		public long ticksStart;
		public long ticksEnd;
		public long Ticks { get { return ticksEnd - ticksStart; } }
		public int count;
		public string[] stack;
		public AnomalyDetector detector;
		/// <summary>
		/// Threshold in ms; any negative value, such as the -1 default, turns off the per-block log
		/// line.
		/// </summary>
		public float logIfLongerThan;

		/// <summary>
		/// Static, so every detector draws from the same pool; the static constructor preloads 250
		/// instances.
		/// </summary>
		private static List<TimeBlock> s_pool = new List<TimeBlock>(200);

		static TimeBlock() {
			for(int i = 0; i < 250; i++) {
				s_pool.Add(new TimeBlock());
			}
		}

		/// <summary>
		/// The last step pops whatever id is on top of currentStack, so blocks must be disposed in
		/// reverse order of creation. The block stays in completedBlocks until Tick returns it to
		/// the pool.
		/// </summary>
		public void Dispose() {
			this.ticksEnd = detector.sw.ElapsedTicks;
			this.detector.completedBlocks.Add(this);
			if(this.logIfLongerThan >= 0f && ConvertTicksToMs(ticksEnd - ticksStart) > this.logIfLongerThan) {
				Jot.Out(ToString());
			}
			this.detector.currentStack.RemoveAt(this.detector.currentStack.Count - 1);
		}

		/// <summary>
		/// Takes from the end of the list; an empty pool grows by 10 at a time instead of failing.
		/// </summary>
		public static TimeBlock Get() {
			if(s_pool.Count == 0) {
				for(int i = 0; i < 10; i++) {
					s_pool.Add(new TimeBlock());
				}
				if(VERBOSE) {
					Jot.Out("Created more timeblocks"); 
				}
			}
			TimeBlock tb = s_pool[s_pool.Count - 1];
			s_pool.RemoveAt(s_pool.Count - 1);
			return tb;
		}

		public static void Put(TimeBlock tb) {
			s_pool.Add(tb);
		}

		public override string ToString() {
			return $"{string.Join(".", stack)}: {ConvertTicksToMs(Ticks).ToString("0.0000")}";
		}
	}

	/// <summary>
	/// Aggregates a frame's blocks by stack path, so repeated blocks with the same path merge into
	/// one node's stats.
	/// </summary>
	private class TimeBlockTree {
		public readonly Dictionary<string, Node> Roots = new Dictionary<string, Node>();

		public void Clear() {
			foreach(KeyValuePair<string, Node> kvp in Roots) {
				kvp.Value.Clear();
			}
		}

		/// <summary>
		/// Only the leaf node of the path gets this block's time; ancestors gain time from their
		/// own enclosing blocks, which are completed blocks too.
		/// </summary>
		public void Merge(TimeBlock timeBlock) {
			Node node = EnsureNode(timeBlock.stack);
			node.Stats.Merge((float)ConvertTicksToMs(timeBlock.Ticks));
		}

		/// <summary>
		/// Creates missing nodes one path element at a time and returns the last; an empty path
		/// returns null, though Block and the synthetic blocks always pass at least one element.
		/// </summary>
		private Node EnsureNode(string[] path) {
			Node prev = null;
			Dictionary<string, Node> dict = this.Roots;
			for(int i = 0; i < path.Length; i++) {
				Node node;
				if(!dict.TryGetValue(path[i], out node)) {
					node = new Node() {
						Name = path[i],
						Parent = prev,
					};
					dict[path[i]] = node;
				}
				prev = node;
				dict = node.Children;
				if(i == path.Length - 1) {
					return node;
				}
			}
			return null;
		}

		/// <summary>
		/// bestValue starts at 0 with a strict comparison, so a root needs a Sum above zero to be
		/// printed and ties go to the first one iterated. Example: roots Render with 12 and Physics
		/// with 30 print Physics, then its heaviest child.
		/// </summary>
		public void Output(StringBuilder output) {
			Dictionary<string, float> save = new Dictionary<string, float>();
			foreach(KeyValuePair<string, Node> kvp in this.Roots) {
				save.Add(kvp.Key, kvp.Value.Stats.Sum);
			}
			// we're only interested in the longest child's name
			float bestValue = 0f;
			string bestKey = null;
			foreach(KeyValuePair<string, float> kvp in save) {
				if(kvp.Value > bestValue) {
					bestKey = kvp.Key;
					bestValue = kvp.Value;
				}
			}
			if(!string.IsNullOrEmpty(bestKey)) {
				this.Roots[bestKey].Output(output);
			}
		}

		public class Node {
			public string Name;
			public Node Parent;
			public readonly MinMaxAvgExtended Stats = new MinMaxAvgExtended();
			public readonly Dictionary<string, Node> Children = new Dictionary<string, Node>();

			public string DisplayName { get { return $"{Name} | {this.Stats}"; } }

			// Can't clear entirely because we might return elements of
			// the tree in custom order, which clearing cares about
			public void Clear() {
				this.Stats.Clear();
				if(this.Children != null) {
					foreach(KeyValuePair<string, Node> kvp in this.Children) {
						kvp.Value.Clear();
					}
				}
			}

			/// <summary>
			/// Recurses into the heaviest child only, so each printed line extends the previous
			/// path and siblings never appear.
			/// </summary>
			public void Output(StringBuilder output) {
				AppendPath(output);
				output.AppendFormat(": {0}\n", this.Stats);
				if(this.Children != null) {
					Dictionary<string, float> save = new Dictionary<string, float>();
					foreach(KeyValuePair<string, Node> kvp in this.Children) {
						save[kvp.Key] = kvp.Value.Stats.Sum;
					}
					// we're only interested in the longest child's name
					string bestKey = null;
					float bestValue = 0f;
					foreach(KeyValuePair<string, float> kvp in save) {
						if(kvp.Value > bestValue) {
							bestKey = kvp.Key;
							bestValue = kvp.Value;
						}
					}
					if(!string.IsNullOrEmpty(bestKey)) {
						this.Children[bestKey].Output(output);
					}
				}
			}

			private void AppendPath(StringBuilder output) {
				if(this.Parent != null) {
					Parent.AppendPath(output);
					output.Append(".");
				}
				output.Append(this.Name);
			}
		}
	}

	private Stopwatch sw = new Stopwatch();
	private Stopwatch internalSw = new Stopwatch();
	private List<string> currentStack = new List<string>();
	private List<TimeBlock> completedBlocks = new List<TimeBlock>();
	private StringBuilder output = new StringBuilder();

	/// <summary>
	/// The list at index i holds spare arrays of length i; the constructor preloads lengths 0 to 9
	/// with 150 arrays each.
	/// </summary>
	private List<List<string[]>> stringArrPool = new List<List<string[]>>();
	private TimeBlockTree timeBlockTree = new TimeBlockTree();

	public AnomalyDetector(Func<double, bool, bool> isAnomalousFrame) {
		this.isAnomalousFrame = isAnomalousFrame;

		for(int i = 0; i < 10; i++) {
			List<string[]> newSet = new List<string[]>(i);
			for(int j = 0; j < 150; j++) {
				newSet.Add(new string[i]);
			}
			stringArrPool.Add(newSet);
		}
	}

	/// <summary>
	/// Example: if Frequency were 10,000,000 ticks per second, 1,500,000 ticks would be 150 ms.
	/// </summary>
	public static double ConvertTicksToMs(long ticks) {
		return (double)ticks / (double)Stopwatch.Frequency * 1000d;
	}

	public static long ConvertMsToTicks(double ms) {
		return (long)(ms * (double)Stopwatch.Frequency / 1000d);
	}

	public void Tick() {
		this.TickWrapped();
	}

	private void TickWrapped() {
		this.internalSw.Reset();
		this.internalSw.Start();
		long ticksInternal1 = 0;
		long ticksInternal2 = 0;
		long ticksInternal3 = 0;
		// Stopped first so sw.Elapsed holds this frame's full time for the test and the log.
		this.sw.Stop();

		long used = GC.GetTotalMemory(false);
		// A smaller heap than at the last Tick is read as a collection having run in between.
		bool frameWasGC = used < this.lastFrameUsedHeap;
		this.lastFrameUsedHeap = used;

		bool anomalousFrame = this.isAnomalousFrame != null && this.isAnomalousFrame.Invoke(this.sw.Elapsed.TotalSeconds, frameWasGC);

		// If we were anomalous, output useful performance information
		if(anomalousFrame) {
			// Stats are cleared but nodes kept, so paths seen in earlier frames remain with empty
			// stats.
			this.timeBlockTree.Clear();
			foreach(TimeBlock tb in this.completedBlocks) {
				this.timeBlockTree.Merge(tb);
			}
			this.output.Length = 0;
			this.timeBlockTree.Output(this.output);
			// Tick's own time so far, including building the report, becomes the UpdateFirstHalf
			// line.
			ticksInternal2 = this.internalSw.ElapsedTicks;

			TimeBlock blanker = GetSyntheticTimeBlock("AnomalyDetector.UpdateFirstHalf", ticksInternal1, ticksInternal2);
			this.output.AppendLine(blanker.ToString());
			// This synthetic block never enters completedBlocks, so it goes back to the pools
			// right away.
			this.PutSyntheticTimeBlock(blanker);

			// perform additional stat read operations because we reasonably think it will matter
			if(GameServer.Instance != null && GameServer.Instance.EntHand != null) {
				GameServer.Instance.EntHand.ReadStats(ref this.serverStats);
			}
			if(GameClient.Instance != null && GameClient.Instance.EntHand != null) {
				GameClient.Instance.EntHand.ReadStats(ref this.clientStats);
			}

			// sw was stopped at the top of Tick, so this is the frame time rather than Tick's.
			double ms = AnomalyDetector.ConvertTicksToMs(this.sw.ElapsedTicks);
			if(!AnomalyDetector.IsDisabled) {
				string updateCounts = "\n";
				GameServer gs = GameServer.Instance;
				if(gs != null) {
					updateCounts = $"\nUpdate counts: {gs.UnityUpdateCounter.Count} LocalUpdates: {gs.LocalUpdateCounter.Count} FixedUpdates: {gs.UnityFixedUpdateCounter.Count} LocalFixedUpdates: {gs.LocalFixedUpdateCounter.Count}\n";
				}
				Jot.Out("CLIENT", "ANOMALY DETECTED", ms, frameWasGC, this.completedBlocks.Count, this.serverStats.ToString(), this.clientStats.ToString(), updateCounts, this.output);
			}
		} else {
			ticksInternal2 = this.internalSw.ElapsedTicks;
		}

		// Each stack array goes back to its length-keyed pool before the block itself is pooled.
		int count = this.completedBlocks.Count;
		for(int i = 0; i < count; i++) {
			TimeBlock tb = this.completedBlocks[i];
			this.PutArray(tb.stack);
			TimeBlock.Put(tb);
		}
		this.completedBlocks.Clear();

		this.internalSw.Stop();
		ticksInternal3 = this.internalSw.ElapsedTicks;
		// Added after the clear, so this cleanup time shows up among the next frame's completed
		// blocks.
		TimeBlock next = GetSyntheticTimeBlock("AnomalyDetector.UpdateSecondHalf", ticksInternal2, ticksInternal3);
		this.completedBlocks.Add(next);

		this.sw.Reset();
		this.sw.Start();
	}

	/// <summary>
	/// Synthetic blocks carry internalSw ticks and never log on their own, as logIfLongerThan is
	/// negative.
	/// </summary>
	private TimeBlock GetSyntheticTimeBlock(string stack, long ticksStart, long ticksEnd) {
		TimeBlock tb = TimeBlock.Get();
		tb.stack = this.GetArray(1);
		tb.stack[0] = stack;
		tb.count = 1;
		tb.detector = this;
		tb.ticksStart = ticksStart;
		tb.ticksEnd = ticksEnd;
		tb.logIfLongerThan = -1f;
		return tb;
	}

	private void PutSyntheticTimeBlock(TimeBlock tb) {
		this.PutArray(tb.stack);
		TimeBlock.Put(tb);
	}

	/// <summary>
	/// The id is pushed before copying, so the stack ends with its own id; Block("AI") inside an
	/// open Update block gets [Update, AI].
	/// </summary>
	public IDisposable Block(string id, int callCount = 1, float logIfLongerThan = -1f, bool isThisOneDisabled = false) {
		if(AnomalyDetector.IsDisabled || isThisOneDisabled) {
			return this.nop;
		}
		if(this.currentStack.Count >= AnomalyDetector.MaxProfilingDepth) {
			return this.nop;
		}
		this.currentStack.Add(id);
		int size = this.currentStack.Count;
		string[] stack = this.GetArray(size);
		for(int i = 0; i < size; i++) {
			stack[i] = this.currentStack[i];
		}
		TimeBlock tb = TimeBlock.Get();
		tb.stack = stack;
		tb.count = callCount;
		tb.detector = this;
		tb.ticksEnd = 0L;
		tb.ticksStart = this.sw.ElapsedTicks;
		tb.logIfLongerThan = logIfLongerThan;
		return tb;
	}

	public void SetIsAnomalousFrame(Func<double, bool, bool> isAnomalousFrame) {
		this.isAnomalousFrame = isAnomalousFrame;
	}

	public IDisposable SkipBlock(string id, int callCount = 1) {
		return this.nop;
	}

	/// <summary>
	/// Grows the outer list until index length exists, so length 10 adds index 10; an empty inner
	/// list is refilled with 10 arrays.
	/// </summary>
	private string[] GetArray(int length) {
		while(this.stringArrPool.Count < length + 1) {
			// IMPORTANT: a list at index [i] will contain arrays of size [i]!
			this.stringArrPool.Add(new List<string[]>());
		}
		List<string[]> list = this.stringArrPool[length];
		if(list.Count == 0) {
			int count = 10;
			for(int i = 0; i < count; i++) {
				list.Add(new string[length]);
			}
			if(VERBOSE) {
				Jot.Out("Created more arrays " + length); 
			}
		}
		string[] arr = list[list.Count - 1];
		list.RemoveAt(list.Count - 1);
		return arr;
	}

	/// <summary>
	/// Indexes by the array's own length, which the outer list already covers for any array that
	/// came from GetArray.
	/// </summary>
	private void PutArray(string[] arr) {
		int length = arr.Length;
		List<string[]> list = this.stringArrPool[length];
		list.Add(arr);
	}
}

/*
 * Records the state of registered entities at each RecordWorldAt call and, on RewindWorldTo, plays
 * back the snapshot at or before a given time onto their mirror objects. Entities, mirrors and
 * birth times live in parallel lists sharing one index. Unregistering moves an entity's mirror and
 * birth time into a second pair of parallel orphan lists. After a rewind, orphans no longer needed
 * are listed in DisposableMirrors; the caller destroys them and then calls FlushDisposableMirrors
 * to drop them.
 */
using System;
using System.Collections.Generic;

namespace Replays
{
	public class ReplayController
	{
		/// <summary>
		/// A guess at where the next search will hit, set to one past the last snapshot found.
		/// </summary>
		private int nextSearchRecordingIndex;
		private readonly List<IReplayable> entities = new List<IReplayable>();
		private readonly List<float> entityBirthTimes = new List<float>();
		private readonly List<IReplayable> mirrors = new List<IReplayable>();

		private readonly List<IReplayable> orphanedMirrors = new List<IReplayable>();
		private readonly List<float> orphanBirthTimes = new List<float>();

		private readonly List<IReplayable> disposableMirrors = new List<IReplayable>();
		private readonly List<RecordBuffer> recordings = new List<RecordBuffer>();
		private float lastRewindTime = float.MinValue;
		private float lastDisposeTime = float.MinValue;

		public void RegisterReplayable(IReplayable newReplayable, IReplayable mirror = null)
		{
			entities.Add(newReplayable);
			mirrors.Add(mirror ?? newReplayable);
			// An entity with no mirror replays onto itself. Birth time is the newest snapshot's
			// timestamp, or float.MinValue before anything has been recorded.
			float birthTime = recordings.Count <= 0 ? float.MinValue : recordings.Last().Timestamp;
			entityBirthTimes.Add(birthTime);
		}

		public void UnregisterReplayable(IReplayable oldReplayable)
		{
			// An entity that was never registered gives index -1, and the indexer below then
			// throws ArgumentOutOfRangeException.
			int index = entities.IndexOf(oldReplayable);
			float birthTime = entityBirthTimes[index];
			IReplayable mirrorToDispose = mirrors[index];
			// Older snapshots may still hold this mirror, so it is kept as an orphan rather than
			// dropped.
			orphanedMirrors.Add(mirrorToDispose);
			orphanBirthTimes.Add(birthTime);
			entityBirthTimes.RemoveAt(index);
			entities.RemoveAt(index);
			mirrors.RemoveAt(index);
		}

		public void RecordWorldAt(float currentTimestamp)
		{
		    RecordBuffer nextBuffer = new RecordBuffer(100, currentTimestamp, mirrors);
		    // Entities write in list order, the same index order as the mirrors list handed to the
		    // snapshot.
		    for (int i = 0; i < entities.Count; i++)
		    {
		        entities[i].UpdateReplayBuffer(nextBuffer, true);
		    }
		    recordings.Add(nextBuffer);
		}

		public void CleanUpOldRecordings(float currentTimestamp)
		{
			// Snapshots at 0, 10, 20 and 40 with a current time of 50 give a cutoff of 20, so the
			// first two are removed. If every snapshot is older, removeCount ends at Count-1 and
			// only the newest is kept.
			float oldestAllowed = currentTimestamp - 30f;
			int removeCount = 0;
			for (int i = 0; i < recordings.Count; i++)
			{
				removeCount = i;
				if (recordings[i].Timestamp >= oldestAllowed)
				{
					break;
				}
			}
			if (removeCount > 0)
			{
				recordings.RemoveRange(0, removeCount);
			}
		}

		public bool HasHistoryForTime(float timestamp)
		{
			return recordings.Count > 0 && recordings.Last().Timestamp >= timestamp;
		}

		public void RewindWorldTo(float timestamp)
		{
			RecordBuffer record = FindBuffer(timestamp);
			var buffer = new RewindBuffer(record);
			for (int i = 0; i < record.Replayables.Count; i++)
			{
				IReplayable entity = record.Replayables[i];
				entity.UpdateReplayBuffer(buffer, false);
			}
			// Anything live or orphaned that the chosen snapshot does not contain is hidden.
			HideUnusedReplayables(mirrors, record.Replayables);
			HideUnusedReplayables(orphanedMirrors, record.Replayables);

			disposableMirrors.Clear();
			for (int i = 0; i < orphanedMirrors.Count; ++i)
			{
				IReplayable orphan = orphanedMirrors[i];
				float birthTime = orphanBirthTimes[i];
				// An orphan is disposable once the chosen snapshot is newer than its birth and the snapshot
				// no longer contains it; callers destroy these, then call FlushDisposableMirrors.
				bool shouldBeDisposed = (birthTime < record.Timestamp) && !record.Replayables.Contains(orphan);
				if (shouldBeDisposed)
				{
					disposableMirrors.Add(orphan);
				}
			}

			lastRewindTime = timestamp;
		}

		public IList<IReplayable> DisposableMirrors
		{
			// This is the live list, refilled on each rewind, so read it before the next
			// RewindWorldTo.
			get { return disposableMirrors; }
		}

		public void FlushDisposableMirrors()
		{
			for (int i = 0; i < disposableMirrors.Count; ++i)
			{
				// Each disposable is removed from both orphan lists at the same index, which keeps
				// the two lists aligned.
				int index = orphanedMirrors.IndexOf(disposableMirrors[i]);
				orphanedMirrors.RemoveAt(index);
				orphanBirthTimes.RemoveAt(index);
			}
			if (disposableMirrors.Count > 0)
			{
				lastDisposeTime = lastRewindTime;
			}
			disposableMirrors.Clear();
		}

		private RecordBuffer FindBuffer(float timestamp)
		{
			// The modulo keeps the cached index in range after the list shrinks. A hit needs this
			// snapshot to be at or before the time and the next one, if any, to be after it. For
			// example, times 1, 2, 3, 4 with a cached index of 2 and a query of 3.5 hit at once.
			int normalizedIndex = nextSearchRecordingIndex % recordings.Count;
			if (recordings[normalizedIndex].Timestamp <= timestamp
				&& (recordings.Count - 1 == normalizedIndex || recordings[normalizedIndex + 1].Timestamp > timestamp))
			{
				nextSearchRecordingIndex = normalizedIndex + 1;
				return recordings[normalizedIndex];
			}
			// On a miss, scans back from the newest snapshot; if every snapshot is later than the
			// time, the oldest is returned.
			for (int i = recordings.Count - 1; i >= 0; i--)
			{
				if (recordings[i].Timestamp <= timestamp)
				{
					nextSearchRecordingIndex = i + 1;
					return recordings[i];
				}
			}
			nextSearchRecordingIndex = 0;
			return recordings[0];
		}

		private void HideUnusedReplayables(IList<IReplayable> allReplayables, IList<IReplayable> usedReplayables)
		{
			for (int i = 0; i < allReplayables.Count; i++)
			{
				var replayable = allReplayables[i];
				if (!usedReplayables.Contains(replayable))
				{
					replayable.OnReplayHide();
				}
			}
		}
	}
}

/*
 * Keeps a row of spawned GameObjects in step with a list of entries of type T, with subclasses
 * filling each row through SetContent and the other hooks. Set, Clear and Rebuild each queue one
 * request, and Check runs it through RebuildList only when no earlier write is still running.
 * RebuildList trims or grows the rows, refreshes the ones whose entry changed and returns any hook
 * tasks as one sequence. When that sequence completes, FinishWrite runs Check again to apply the
 * latest waiting request. Rows come from and go back to a named pool, or are instantiated and
 * destroyed when no pool is named.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using PathologicalGames;
using VeldeNia.Common;
using UnityEngine;

public abstract class ContentTable<T> : MonoBehaviour, ContentTable<T>.IPoolAccess {
	public string PoolName;
	public Transform ContentRoot;
	public GameObject ContentTemplate;
	public GameObject ContentEmpty;

	/// <summary>
	/// Only one pending request is held, so calling Set several times during a running write keeps
	/// just the last call.
	/// </summary>
	private bool hasNext = false;
	private ReadOnlyCollection<T> nextOldL;
	private ReadOnlyCollection<T> nextL;
	/// <summary>
	/// These two lists stay parallel: index i of each describes the same row, and every add or
	/// remove touches both.
	/// </summary>
	private List<GameObject> contentEntriesGo = new List<GameObject>();
	private List<T> contentEntriesData = new List<T>();
	private UTask currentWrite;

	public void Set(List<T> _list) {
		// AsReadOnly wraps a list rather than copying it, so the old list here is a live view of
		// the stored entry data.
		QueueAndCheck(contentEntriesData?.AsReadOnly(), _list?.AsReadOnly());
	}

	void FinishWrite() {
		currentWrite = null;
		Check();
	}

	void QueueAndCheck(ReadOnlyCollection<T> oldL, ReadOnlyCollection<T> l) {
		nextOldL = oldL;
		nextL = l;
		hasNext = true;
		Check();
	}

	void Check() {
		if (!hasNext) return;
		if (currentWrite == null) {
			ReadOnlyCollection<T> nextOldL = this.nextOldL;
			ReadOnlyCollection<T> nextL = this.nextL;
			this.nextOldL = null;
			this.nextL = null;
			hasNext = false;

			// A null result means nothing asynchronous was started, so currentWrite stays null and
			// the next Set runs at once.
			currentWrite = RebuildList(nextOldL, nextL);
			if (currentWrite != null) {
				currentWrite.OnComplete += _ => {
					FinishWrite();
				};
			}
		}
	}

	public void Clear() {
		Set(new List<T>());
	}

	/// <summary>
	/// Works synchronously: it drops any queued request and returns every row to the pool without
	/// running RemoveContent.
	/// </summary>
	public void ClearNow() {
		if (currentWrite != null) {
			Jot.Error("Could not correctly ClearNow because there is an async write in progress.", gameObject.name);
		}
		hasNext = false;
		nextL = null;
		nextOldL = null;
		currentWrite = null;
		if (contentEntriesGo != null) {
			foreach(GameObject go in contentEntriesGo) {
				PutIntoPool(go);
			}
			contentEntriesGo.Clear();
			contentEntriesData?.Clear();
		}
	}

	public void Rebuild() {
		// A null old list skips the early-out check in RebuildList.
		QueueAndCheck(null, contentEntriesData.AsReadOnly());
	}

	private UTask RebuildList(ReadOnlyCollection<T> oldL, ReadOnlyCollection<T> l) {
		// Check early out
		if (oldL != null && l != null && oldL.Count == l.Count && l.Count == contentEntriesGo.Count) {
			bool foundDifference = false;

			for(int i = 0; i < l.Count; i++) {
				try {
					if (!IsContentEntryEqual(oldL[i], l[i])) {
						foundDifference = true;
						break;
					}
				}
				catch(System.Exception ex) {
					UnityEngine.Debug.LogException(ex);
				}
			}
			if (!foundDifference) {
				return null;
			}
		}

		List<System.Func<UTask, UTask>> sequence = null;

		int targetCount = l == null ? 0 : l.Count;

		// Remove UI.
		while(contentEntriesGo.Count > targetCount) {
			var go = contentEntriesGo[contentEntriesGo.Count - 1];
			contentEntriesData.RemoveAt(contentEntriesGo.Count - 1);
			contentEntriesGo.RemoveAt(contentEntriesGo.Count - 1);
			try {
				var task = RemoveContent(go, this, ContentTemplate.name, true);
				if (task != null) {
					if (sequence == null) {
						sequence = new List<System.Func<UTask, UTask>>();
					}
					sequence.Add(_ => task);
				}
				else {
					PutIntoPool(go);
				}
			}
			catch(System.Exception ex) {
				UnityEngine.Debug.LogException(ex);
			}
		}

		// Add UI.
		while(contentEntriesGo.Count < targetCount) {
			var go = GetFromPool();
			go.transform.SetParent(ContentRoot != null ? ContentRoot : transform);
			go.transform.ResetLocalSpace();
			try {
				var task = AddContent(go);
				if (task != null) {
					if (sequence == null) {
						sequence = new List<System.Func<UTask, UTask>>();
					}
					sequence.Add(_ => task);
				}
			}
			catch(System.Exception ex) {
				UnityEngine.Debug.LogException(ex);
			}
			contentEntriesGo.Add(go);
			contentEntriesData.Add(default(T));
		}

		// Set UI.
		for(int i = 0; i < targetCount; i++) {
			try {
				var e = l[i];
				// SetContent is called only for rows whose stored entry differs from the new one.
				if (!IsContentEntryEqual(contentEntriesData[i], e)) {
					contentEntriesData[i] = e;
					var task = SetContent(i, e, contentEntriesGo[i], targetCount);
					if (task != null) {
						if (sequence == null) {
							sequence = new List<System.Func<UTask, UTask>>();
						}
						sequence.Add(_ => task);
					}
				}
			}
			catch(System.Exception ex) {
				UnityEngine.Debug.LogException(ex);
			}
		}

		if (ContentEmpty != null) {
			ContentEmpty.SetActive(targetCount == 0);
		}
		if (sequence != null && sequence.Count > 0) {
			// Each queued function ignores its argument and returns a task that has already been
			// created.
			return new UTaskSequence(sequence);
		}
		return null;
	}

	protected abstract UTask SetContent(int idx, T entry, GameObject contentEntry, int entryCount);

	protected virtual UTask AddContent(GameObject contentEntry) {
		return null;
	}

	protected virtual UTask RemoveContent(GameObject contentEntry, IPoolAccess poolAccess, string recyclerGroup, bool rootRecycler) {
		return null;
	}

	protected abstract bool IsContentEntryEqual(T a, T b);

	/// <summary>
	/// GetFromPool and PutIntoPool must see the same PoolName, so that pooled rows are despawned
	/// and instantiated rows are destroyed.
	/// </summary>
	public GameObject GetFromPool() {
		if (string.IsNullOrEmpty(PoolName)) {
			GameObject go = Instantiate(ContentTemplate);
			return go;
		}
		else {
			var result = PoolManager.Pools[PoolName].Spawn(ContentTemplate).gameObject;
			return result;
		}
	}

	public void PutIntoPool(GameObject go) {
		if (string.IsNullOrEmpty(PoolName)) {
			Destroy(go);
		}
		else {
			PoolManager.Pools[PoolName].Despawn(go.transform, null);
		}
	}

	public interface IPoolAccess {
		GameObject GetFromPool();
		void PutIntoPool(GameObject go);
	}
}

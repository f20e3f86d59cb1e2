/*
 * Keeps at most one Viewpoint per peer and raises add, remove and move events as viewpoints
 * change. Update moves following viewpoints to their targets and refreshes their descriptors,
 * except those whose follow target was destroyed.
 */
using System.Collections.Generic;
using Copper;
using UnityEngine;

public class ViewpointCollection {
  public event System.Action<Viewpoint> OnViewpointAdded;
  public event System.Action<Viewpoint> OnViewpointRemoved;
  public event System.Action<Viewpoint, Vector3> OnViewpointMoved;
	
  private Dictionary<PeerId, Viewpoint> m_viewpoints = new Dictionary<PeerId, Viewpoint>();

  public Viewpoint this[PeerId peer] {
    get {
      Viewpoint v;
      if (m_viewpoints.TryGetValue(peer, out v)) return v;
      return null;
    }
  }

  public Dictionary<PeerId, Viewpoint>.Enumerator GetEnumerator() {
    return m_viewpoints.GetEnumerator();
  }

  /// <summary>
  /// Dictionary.Add throws if the peer already has a viewpoint, so the added event fires only for a
  /// new entry.
  /// </summary>
  public Viewpoint Add(EntityHandler entHand, PeerId peer, Vector3 pos, float radius = 0) {
    var v = new Viewpoint(pos, peer, entHand, radius);
    m_viewpoints.Add(peer, v);
    if (OnViewpointAdded != null) OnViewpointAdded(v);
    return v;
  }

  public void Remove(PeerId peer) {
    var v = this[peer];
    if (v != null) {
      // The entry is gone before handlers run, and finally clears the viewpoint even if a handler
      // throws.
      m_viewpoints.Remove(peer);
      try {
        if (OnViewpointRemoved != null) OnViewpointRemoved(v);
      } finally {
        v.Clear();
      }
    }
  }

  public void Move(PeerId peer, Vector3 newPos, bool stayFixed = false) {
    var v = this[peer];
    if (v != null) {
      var oldPos = v.Position;
      if (stayFixed) v.StayFixed(newPos);
      else v.Position = newPos;
      if (OnViewpointMoved != null) OnViewpointMoved(v, oldPos);
    }
  }

  public void Follow(PeerId peer, GameObject obj) {
    var v = this[peer];
    if (v != null) {
      var oldPos = v.Position;
      v.StartFollowing(obj);
      if (OnViewpointMoved != null) OnViewpointMoved(v, oldPos);
    }
  }

  public void Update() {
    foreach (var item in m_viewpoints) {
      var v = item.Value;
      if (v.MoveType == Viewpoint.MoveTypeEnum.Follow) {
        // Unity's equality reports a destroyed object as null; the viewpoint then keeps its last
        // position and its descriptor is not refreshed this pass.
        if (v.FollowObject == null) {
          v.FollowObject = null;
          v.MoveType = Viewpoint.MoveTypeEnum.Fixed;
          continue;
        } else {
          // Changing Position here does not alter the dictionary, so enumeration stays valid; a
          // moved event is raised on every pass.
          Move(item.Key, v.FollowObject.transform.position);
        }
      }
      v.UpdateDescriptor();
    }
  }

  public int Count { get { return m_viewpoints.Count; } }
  public void Clear() {
    // the viewpoint event handler should clear the world update state
    // when it gets a remove event.
    var keys = new List<PeerId>(m_viewpoints.Keys);
    // Keys are copied first because Remove edits the dictionary, which would break a live
    // enumeration.
    foreach (var peer in keys) {
      Remove(peer);
    }
    m_viewpoints.Clear();
  }
} // ViewpointCollection

/*
 * Holds one peer's viewing position and keeps a descriptor of it, with a viewing radius, for
 * update metering. Position changes reach the descriptor only when UpdateDescriptor is called.
 */
using Copper;
using PVS;
using UnityEngine;

public class Viewpoint {
  public enum MoveTypeEnum {
    Fixed,
    Follow,
  }

  private float viewingRadius;

  public Vector3 Position;
  public PeerId Owner;
  public GameObject FollowObject;    // null if using a fixed position
  public MoveTypeEnum MoveType;
  public ViewpointDescriptor<EntityKillStruct> Descriptor;
  public PlayerMeteredUpdates MeteredUpdates;
  public bool IsValid;

  /// <summary>
  /// A radius of 0, the default, means the global network cutoff is used instead.
  /// </summary>
  public Viewpoint(Vector3 position, PeerId peer, EntityHandler entHand, float viewingRadius = 0) {
    IsValid = true;

    Position = position;
    Owner = peer;

    Descriptor = ViewpointDescriptor<EntityKillStruct>.Get();
    MeteredUpdates = new PlayerMeteredUpdates(entHand, Owner, Descriptor);
    this.viewingRadius = viewingRadius;
    InitDescriptor();
  }

  void InitDescriptor() {
    Descriptor.peerId = Owner;
    Descriptor.viewingRadius = viewingRadius != 0 ? viewingRadius : SBConfig.Instance.GetGlobalConfig().networkCutoff;
    Descriptor.position = Position;
  }

  public void UpdateDescriptor() {
    Descriptor.position = Position;
  }

  /// <summary>
  /// Leaves FollowObject as it is; only MoveType decides whether the position is tracked.
  /// </summary>
  public void StayFixed(Vector3 pos) {
    Position = pos;
    MoveType = MoveTypeEnum.Fixed;
  }

  public void StartFollowing(GameObject obj) {
    FollowObject = obj;
    Position = FollowObject.transform.position;
    MoveType = MoveTypeEnum.Follow;
  }

  /// <summary>
  /// Marks the viewpoint unusable; MoveType and Descriptor are left unchanged.
  /// </summary>
  public void Clear() {
    Position = Vector3.zero;
    FollowObject = null;
    IsValid = false;
  }
} // Viewpoint

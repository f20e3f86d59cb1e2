/*
 * Moves this object each frame to a followed Transform plus an offset, optionally copying its
 * rotation. The offset is either added in world space or applied in the target's local space. When
 * the target was set from an Entity, Update looks its short id up each frame, and once the entity
 * is gone it drops the target and parks the object far away. Every setter calls Update at once so
 * a change shows the same frame.
 */
using UnityEngine;

public class FollowScript : MonoBehaviour
{

    [SerializeField]
    private Transform follow;

    [SerializeField]
    private Vector3 _offsetVector;

    #region offset vector
    /// <summary>
    /// When true, the offset is in the target's local space and turns and scales with it.
    /// </summary>
    [SerializeField]
    private bool _isOffsetRelative;
    
    /// <summary>
    /// This will keep the current z position instead of following it
    /// </summary>
    public bool ignoreZ;
    #endregion

    #region rotation
    [SerializeField]
    private bool _doesFollowRotation;

    /// <summary>
    /// Multiplied after the target's rotation, so it acts in the target's local frame.
    /// </summary>
    [SerializeField]
    private Quaternion _rotationOffset;
    #endregion
  
  //track the last unit controller this script was following, so we can detect if it gets despawned
  [SerializeField]
  private int followUnitShortId;

    #region setting methods

  public void SetFollow(GameObject obj) {
    follow = obj.transform;
    followUnitShortId = 0;
    // Runs immediately so the position is right this frame. The Transform overloads clear any
    // earlier unit id, so no despawn check applies.
    Update();
  }

  public void SetFollow(Transform obj) {
    follow = obj;
    followUnitShortId = 0;
    Update();
  }
  
  /// <summary>
  /// Only this overload stores a nonzero id, which turns on the despawn check in Update.
  /// </summary>
  public void SetFollow(Entity ent) {
    follow = ent.transform;
    followUnitShortId = ent.shortId;
    Update();
  }

  public void SetOffsetVectorRelative(Vector3 vec, bool isRelative = false) {
      _offsetVector = vec;
      _isOffsetRelative = isRelative;
      Update();
  }

  public void SetOffsetVector(Vector3 vec) {
      _offsetVector = vec;
      _isOffsetRelative = false;
      Update();
  }
    
  public Vector3 GetOffsetVector()
  {
    return _offsetVector;
  }

  public void SetOffsetRotation(Quaternion rotation, bool doesFollowRotation = true) {
      _doesFollowRotation = doesFollowRotation;
      _rotationOffset = rotation;
      Update();
  }
  
    #endregion

    #region Unity functions
    private void Awake()
    {
        OnSpawned();
    }
  
    /// <summary>
    /// Resets to no target, no tracked id and a zero world-space offset.
    /// </summary>
    private void OnSpawned()
    {
        SetOffsetVector(Vector3.zero);
        follow = null;
        followUnitShortId = 0;
        Update();
    }

    private void Update()
    {
        // Zero disables tracking. The id stays set after a failed lookup, so each later frame
        // repeats it and keeps the object parked until SetFollow is called again.
        if (followUnitShortId != 0)
        {
            Entity ent = GameClient.Instance.EntHand._lookupUnitNoRequest(followUnitShortId);
            if (ent == null)
            {
                follow = null;
                transform.position = new Vector3(1e7f, 1e7f, 1e7f);
                return;
            }
        }
      
        if (follow != null) { 
            Vector3 followPos;
            if (_isOffsetRelative) {
                // Applies the target's position, rotation and scale: offset (0,1,0) on an unscaled
                // target turned 90 degrees about z lands at its position plus (-1,0,0).
                followPos = follow.TransformPoint(_offsetVector);
            }
            else {
                followPos = follow.position + _offsetVector;
            }

            if (ignoreZ) {
                // Keeps this object's own z, so only x and y track.
                followPos.z = transform.position.z;
            }

            transform.position = followPos;

            if (_doesFollowRotation) {
                transform.rotation = follow.rotation * _rotationOffset;
            }
        }
    }
  
    #endregion
}

using System.Text;
using Smooth.Pools;
using UnityEngine;

/// When receiving a full or partial update about the state of a field,
/// fields in that update will be recorded in a FieldUpdate structure.
/// It may contain anywhere from one piece of info (e.g. only position) to all
/// state info (all fields). It needs a destination to be complete.

public class FieldUpdate {

  // "Basic" state, required for everything

  public Vector2 fieldPosition;   // World position, any scale
  public Vector2 fieldVelocity;   // for extrapolating position
  public float fieldRotation;     // World rotation, any scale
  public float updateTime;        // time.unscaledTime when this was created by the recv side

  // extended versions of basic state

  public float fieldHealth;       // 1 = max
  public float fieldEnergy;       // 0 = no boost, 1 = full boost... base boost charge without boost caps!
  public int fieldAmmo;
  public float fieldAim;          // Aiming rotation. Used by spinners.
  public UnitScript.States fieldState;

  // Derived, computed, or more esoteric state:

  public float fieldScale;
  public Color fieldColor;
  public string fieldName; // player
  public uint fieldFlags;
  public byte[] fieldGuns;
  public StatefulEffectInstance fieldEffectState1;  // damage indicator
  public StatefulEffectInstance fieldEffectState2;  // glowing eyes
  public Decoration fieldDecoration;
  public float fieldGunRange;
  public float fieldBulletSpeed;
  public string fieldVariant;

  // bookkeeping

  public uint fieldMask;

  // indicator that encoding of this update produced an error. should be logged
  public string encodeError; 

  // use with caution
  public FieldUpdate previousUpdate;

  private const float FNOPE = -1234567f; // a float that indicates not set
  private const int INOPE = -1234567; // an int that indicates not set

  public const float POS_SCALE = 1024f;
  public const float VEL_SCALE = 1024f;
  public const float ROT_SCALE = 32f;
  public const float AIM_SCALE = 32f;
  public const float HEALTH_SCALE = 512f;
  public const float ENERGY_SCALE = 512f;
  public const float EFFECT_SCALE = 64f;
  public const float SCALE_SCALE = 32f;
  public const float COLOR_SCALE = 64f;
  public const float FRAME_TIME_SCALE = 64f;
  public const float MS_TIME_SCALE = 1024f;
  /// <summary>
  /// Each mask is a distinct single bit, from 1u&lt;&lt;0 up to 1u&lt;&lt;19. A new field needs the
  /// next free bit plus matching lines in DumpMask, Merge and MergeFromPast.
  /// </summary>
  public const uint FIELDMASK_POS = 1u;
  public const uint FIELDMASK_VEL = 2u;
  public const uint FIELDMASK_ROT = 4u;
  public const uint FIELDMASK_HEALTH = 8u;
  public const uint FIELDMASK_ENERGY = 16u;
  public const uint FIELDMASK_AMMO = 32u;
  public const uint FIELDMASK_AIM = 64u;
  public const uint FIELDMASK_STATE = 128u;
  public const uint FIELDMASK_ALPHA = 256u;
  public const uint FIELDMASK_COLOR = 512u;
  public const uint FIELDMASK_NAME = 1024u;
  public const uint FIELDMASK_FLAGS = 2048u;
  public const uint FIELDMASK_GUNS = 4096u;
  public const uint FIELDMASK_EFFECTSTATE1 = 8192u;
  public const uint FIELDMASK_EFFECTSTATE2 = 16384u;
  public const uint FIELDMASK_SCALE = 32768u;
  public const uint FIELDMASK_DECORATION = 65536u;
  public const uint FIELDMASK_GUNRANGE = 131072u;
  public const uint FIELDMASK_BULLETSPEED = 262144u;
  public const uint FIELDMASK_VARIANT = 524288u;

  /// <summary>
  /// Pool created with CreateFieldUpdate as the factory and ResetFieldUpdate as the reset hook.
  /// </summary>
  private static Pool<FieldUpdate> s_pool =
      new Pool<FieldUpdate>(CreateFieldUpdate, ResetFieldUpdate);

  private static byte[] s_emptyBytes = new byte[0];

  /// <summary>
  /// This one builder is shared by every instance and cleared on each call, so DumpMask is not for
  /// concurrent use. Only the returned string outlives the call.
  /// </summary>
  private static StringBuilder s_maskStringBuilder = new StringBuilder(512);

  private FieldUpdate() {
    Reset();
  }

  private static FieldUpdate CreateFieldUpdate() {
    return new FieldUpdate();
  }

  private static void ResetFieldUpdate(FieldUpdate u) {
    u.Reset();
  }

  public static FieldUpdate Get() {
    FieldUpdate fu = s_pool.Borrow();
    return fu;
  }

  /// <summary>
  /// Change filtering in the Apply methods reads previous, so previous must not be released with
  /// Put while this update is still being filled.
  /// </summary>
  public static FieldUpdate Get(FieldUpdate previous) {
    FieldUpdate fu = s_pool.Borrow();
    fu.previousUpdate = previous;
    return fu;
  }

  /// <summary>
  /// The pool's reset hook clears every field and the previousUpdate link, so nothing may keep
  /// using fu after it is returned.
  /// </summary>
  public static void Put(FieldUpdate fu) {
    s_pool.Release(fu);
  }

  public void Reset() {
    // Unset fields hold sentinels far outside normal ranges. Only fieldMask says which values are
    // real, so never test a value to decide whether it is present.
    fieldPosition = new Vector2(FNOPE, -FNOPE);
    fieldVelocity = new Vector2(-FNOPE, FNOPE);
    fieldRotation = FNOPE;
    fieldHealth = FNOPE;
    fieldEnergy = FNOPE;
    fieldAmmo = INOPE;
    fieldScale = FNOPE;
    fieldColor.r = fieldColor.b = FNOPE;
    fieldColor.g = fieldColor.a = -FNOPE;
    fieldName = "#nope#";  // does not mean empty, we know this because it is unique. empty = string.Empty
    // All flag bits set stands for "not set", just as FNOPE does for floats.
    fieldFlags = 0xffffffff;
    // This is one shared zero-length array, so a reset allocates nothing.
    fieldGuns = s_emptyBytes;
    fieldEffectState1 = fieldEffectState2 = new StatefulEffectInstance();
    Decoration.ResetDecorationToDefault(ref fieldDecoration,
        SBConfig.Instance);  // ONLY for use with valid field updates that intend a mask reset!
    fieldGunRange = FNOPE;
    fieldBulletSpeed = FNOPE;
    // The time is taken from Time.timeSinceLevelLoad at reset, so a pooled update gets a fresh
    // time each time it is reused.
    updateTime = Time.timeSinceLevelLoad;
    fieldMask = 0;
    encodeError = null;
    previousUpdate = null;
  }

  /// <summary>
  /// True if any bit of fieldBit is set, so an argument with several bits asks "any of these", not
  /// "all of these".
  /// </summary>
  public bool HasField(uint fieldBit) {
    return (fieldMask & fieldBit) == 0 ? false : true;
  }

  public void SetField(uint fieldBit) {
    fieldMask |= fieldBit;
  }

  public void ClearField(uint fieldBit) {
    fieldMask &= (~fieldBit);
  }

  /// <summary>
  /// Position is always marked, with no comparison against the previous update, so every update
  /// that applies a position carries it.
  /// </summary>
  public void ApplyPosition(Vector2 position) {
    fieldPosition = position;
    fieldMask |= FIELDMASK_POS;
  }

  /// <summary>
  /// The implicit Vector3 to Vector2 conversion drops z.
  /// </summary>
  public void ApplyPosition(Vector3 position) {
    fieldPosition = position;
    fieldMask |= FIELDMASK_POS;
  }

  public void ApplyVelocity(Vector2 velocity) {
    fieldVelocity = velocity;
    // Each Apply stores the value even when unchanged and only skips the mask bit, so the field is
    // current locally but not marked as sent. With no previous update, every applied field is
    // marked.
    if (previousUpdate != null && fieldVelocity == previousUpdate.fieldVelocity) {
      return;
    }
    fieldMask |= FIELDMASK_VEL;
  }

  public void ApplyRotation(float rotation) {
    fieldRotation = rotation;
    if (previousUpdate != null && fieldRotation == previousUpdate.fieldRotation) {
      return;
    }
    fieldMask |= FIELDMASK_ROT;
  }

  public void ApplyAim(float aim) {
    fieldAim = aim;
    if (previousUpdate != null && fieldAim == previousUpdate.fieldAim) {
      return;
    }
    fieldMask |= FIELDMASK_AIM;
  }

  public void ApplyState(UnitScript.States state) {
    fieldState = state;
    if (previousUpdate != null && fieldState == previousUpdate.fieldState) {
      return;
    }
    fieldMask |= FIELDMASK_STATE;
  }

  public void ApplyHealth(float health) {
    fieldHealth = health;
    if (previousUpdate != null && fieldHealth == previousUpdate.fieldHealth) {
      return;
    }
    fieldMask |= FIELDMASK_HEALTH;
  }

  public void ApplyEnergy(float energy) {
    fieldEnergy = energy;
    if (previousUpdate != null && fieldEnergy == previousUpdate.fieldEnergy) {
      return;
    }
    fieldMask |= FIELDMASK_ENERGY;
  }

  public void ApplyAmmo(int ammo) {
    fieldAmmo = ammo;
    if (previousUpdate != null && fieldAmmo == previousUpdate.fieldAmmo) {
      return;
    }
    fieldMask |= FIELDMASK_AMMO;
  }

  public void ApplyScale(float scale) {
    fieldScale = scale;
    if (previousUpdate != null && fieldScale == previousUpdate.fieldScale) {
      return;
    }
    fieldMask |= FIELDMASK_SCALE;
  }

  public void ApplyDecoration(Decoration decoration) {
    fieldDecoration = decoration;
    if (previousUpdate != null && fieldDecoration == previousUpdate.fieldDecoration) {
      return;
    }
    fieldMask |= FIELDMASK_DECORATION;
  }

  public void ApplyVariant(string variant) {
    fieldVariant = variant;
    if (previousUpdate != null && fieldVariant == previousUpdate.fieldVariant) {
      return;
    }
    fieldMask |= FIELDMASK_VARIANT;
  }

  public void ApplyColor(Color col) {
    fieldColor = col;
    if (previousUpdate != null && fieldColor == previousUpdate.fieldColor) {
      return;
    }
    // Pure white (r, g and b all exactly 1) with no previous update or after a white one marks
    // only the alpha bit, so Merge copies just the alpha. For example (1, 1, 1, 0.5) sends alpha
    // 0.5 and the receiver keeps its current r, g and b. After a coloured update white goes whole.
    if (col.r == 1f && col.g == 1f && col.b == 1f && (previousUpdate == null ||
        (previousUpdate.fieldColor.r == 1f && previousUpdate.fieldColor.g == 1f && previousUpdate.fieldColor.b == 1f))) {
      fieldMask |= FIELDMASK_ALPHA;
    }
    else {
      fieldMask |= FIELDMASK_COLOR;
    }
  }

  public void ApplyName(string name) {
    // Null becomes string.Empty so the Equals call below cannot throw; "#nope#" stays reserved for
    // a name that was never set.
    if (name == null) {
      fieldName = "";
    }
    else {
      fieldName = name;
    }
    if (previousUpdate != null && fieldName.Equals(previousUpdate.fieldName)) {
      return;
    }
    fieldMask |= FIELDMASK_NAME;
  }

  public void ApplyFlags(uint flags) {
    fieldFlags = flags;
    if (previousUpdate != null && fieldFlags == previousUpdate.fieldFlags) {
      return;
    }
    fieldMask |= FIELDMASK_FLAGS;
  }

  public void ApplyGuns(byte[] gunState) {
    fieldGuns = gunState;
    // This compares array references, not contents. Passing the previous update's array counts as
    // unchanged, while a new array holding the same bytes counts as changed.
    if (previousUpdate != null && fieldGuns == previousUpdate.fieldGuns) {
      return;
    }
    fieldMask |= FIELDMASK_GUNS;
  }

  public void ApplyEffectState1(StatefulEffectInstance state) {
    fieldEffectState1 = state;
    if (previousUpdate != null && fieldEffectState1.Equals(previousUpdate.fieldEffectState1)) {
      return;
    }
    // With no previous update, an effect that is None is left out, so a first or full update never
    // carries empty effects.
    if (previousUpdate == null && fieldEffectState1.IsNone) {
      return;
    }
    fieldMask |= FIELDMASK_EFFECTSTATE1;
  }

  public void ApplyEffectState2(StatefulEffectInstance state) {
    fieldEffectState2 = state;
    if (previousUpdate != null && fieldEffectState2.Equals(previousUpdate.fieldEffectState2)) {
      return;
    }
    if (previousUpdate == null && fieldEffectState2.IsNone) {
      return;
    }
    fieldMask |= FIELDMASK_EFFECTSTATE2;
  }

  public void ApplyGunRange(float range) {
    fieldGunRange = range;
    if (previousUpdate != null && fieldGunRange == previousUpdate.fieldGunRange) {
      return;
    }
    fieldMask |= FIELDMASK_GUNRANGE;
  }

  public void ApplyBulletSpeed(float speed) {
    fieldBulletSpeed = speed;
    if (previousUpdate != null && fieldBulletSpeed == previousUpdate.fieldBulletSpeed) {
      return;
    }
    fieldMask |= FIELDMASK_BULLETSPEED;
  }

  public string DumpMask() {
    StringBuilder sb = s_maskStringBuilder;
    sb.Length = 0;
    if ((fieldMask & FIELDMASK_POS) != 0) sb.Append("pos ");
    if ((fieldMask & FIELDMASK_VEL) != 0) sb.Append("vel ");
    if ((fieldMask & FIELDMASK_ROT) != 0) sb.Append("rot ");
    if ((fieldMask & FIELDMASK_AIM) != 0) sb.Append("aim ");
    if ((fieldMask & FIELDMASK_STATE) != 0) sb.Append("state ");
    if ((fieldMask & FIELDMASK_HEALTH) != 0) sb.Append("health ");
    if ((fieldMask & FIELDMASK_ENERGY) != 0) sb.Append("energy ");
    if ((fieldMask & FIELDMASK_AMMO) != 0) sb.Append("ammo ");
    if ((fieldMask & FIELDMASK_SCALE) != 0) sb.Append("scale ");
    if ((fieldMask & FIELDMASK_ALPHA) != 0) sb.Append("alpha ");
    if ((fieldMask & FIELDMASK_COLOR) != 0) sb.Append("color ");
    if ((fieldMask & FIELDMASK_NAME) != 0) sb.Append("name (").Append(fieldName).Append(") ");
    if ((fieldMask & FIELDMASK_FLAGS) != 0) { sb.Append("flags ("); DumpFlags(sb); sb.Append(") "); }
    if ((fieldMask & FIELDMASK_GUNS) != 0) sb.Append("guns ");
    if ((fieldMask & FIELDMASK_EFFECTSTATE1) != 0) sb.Append("es1 ");
    if ((fieldMask & FIELDMASK_EFFECTSTATE2) != 0) sb.Append("es2 ");
    if ((fieldMask & FIELDMASK_DECORATION) != 0) sb.Append("deco ");
    if ((fieldMask & FIELDMASK_GUNRANGE) != 0) sb.Append("gunrange ");
    if ((fieldMask & FIELDMASK_BULLETSPEED) != 0) sb.Append("bulletspeed ");
    if ((fieldMask & FIELDMASK_VARIANT) != 0) sb.Append("variant ");
    return sb.ToString();
  }

  public void DumpFlags(StringBuilder sb) {
    // Uppercase hex, right-aligned and space-padded to 8 characters; for example 0x2A gives "
    // 2A".
    sb.AppendFormat("{0,8:X}", fieldFlags);
  }

  public override string ToString() {
    return DumpMask();
  }

  /// This copies information from another update and overwrites what's already here!
  /// Only copies set fields
  ///
  /// Used to receive and merge incremental state updates
  /// Also used by buffered fields
  public void Merge(FieldUpdate newer) {
    // Only a newer position moves updateTime, so the merged time follows the last position
    // received.
    if (newer.HasField(FIELDMASK_POS)) {
      fieldPosition = newer.fieldPosition;
      updateTime = newer.updateTime;
    }
    if (newer.HasField(FIELDMASK_VEL)) fieldVelocity = newer.fieldVelocity;
    if (newer.HasField(FIELDMASK_ROT)) fieldRotation = newer.fieldRotation;
    if (newer.HasField(FIELDMASK_AIM)) fieldAim = newer.fieldAim;
    if (newer.HasField(FIELDMASK_STATE)) fieldState = newer.fieldState;
    if (newer.HasField(FIELDMASK_HEALTH)) fieldHealth = newer.fieldHealth;
    if (newer.HasField(FIELDMASK_ENERGY)) fieldEnergy = newer.fieldEnergy;
    if (newer.HasField(FIELDMASK_AMMO)) fieldAmmo = newer.fieldAmmo;
    if (newer.HasField(FIELDMASK_SCALE)) fieldScale = newer.fieldScale;
    // Alpha is merged before full color, so when both bits are set the full color from newer wins.
    if (newer.HasField(FIELDMASK_ALPHA)) fieldColor.a = newer.fieldColor.a;
    if (newer.HasField(FIELDMASK_COLOR)) fieldColor = newer.fieldColor;
    if (newer.HasField(FIELDMASK_NAME)) fieldName = newer.fieldName;
    if (newer.HasField(FIELDMASK_FLAGS)) fieldFlags = newer.fieldFlags;
    if (newer.HasField(FIELDMASK_GUNS)) fieldGuns = newer.fieldGuns;
    if (newer.HasField(FIELDMASK_EFFECTSTATE1)) fieldEffectState1 = newer.fieldEffectState1;
    if (newer.HasField(FIELDMASK_EFFECTSTATE2)) fieldEffectState2 = newer.fieldEffectState2;
    if (newer.HasField(FIELDMASK_DECORATION)) fieldDecoration = newer.fieldDecoration;
    if (newer.HasField(FIELDMASK_GUNRANGE)) fieldGunRange = newer.fieldGunRange;
    if (newer.HasField(FIELDMASK_BULLETSPEED)) fieldBulletSpeed = newer.fieldBulletSpeed;
    if (newer.HasField(FIELDMASK_VARIANT)) fieldVariant = newer.fieldVariant;
    // The result reports the union of both masks, so a merged update counts as carrying every
    // field either one had.
    fieldMask |= newer.fieldMask;
  }

  /// This copies information from a past update (e.g. a "keyframe") and only
  /// overwrites what is not already here
  ///
  /// Used to assemble an update with partial state into a fully-updated thing,
  /// in this case known as a keyframe.
  public void MergeFromPast(FieldUpdate older) {
    // Fields already present here win; older only fills gaps. updateTime is never taken from
    // older.
    if (older.HasField(FIELDMASK_POS) && !HasField(FIELDMASK_POS)) fieldPosition = older.fieldPosition;
    if (older.HasField(FIELDMASK_VEL) && !HasField(FIELDMASK_VEL)) fieldVelocity = older.fieldVelocity;
    if (older.HasField(FIELDMASK_ROT) && !HasField(FIELDMASK_ROT)) fieldRotation = older.fieldRotation;
    if (older.HasField(FIELDMASK_AIM) && !HasField(FIELDMASK_AIM)) fieldAim = older.fieldAim;
    if (older.HasField(FIELDMASK_STATE) && !HasField(FIELDMASK_STATE)) fieldState = older.fieldState;
    if (older.HasField(FIELDMASK_HEALTH) && !HasField(FIELDMASK_HEALTH)) fieldHealth = older.fieldHealth;
    if (older.HasField(FIELDMASK_ENERGY) && !HasField(FIELDMASK_ENERGY)) fieldEnergy = older.fieldEnergy;
    if (older.HasField(FIELDMASK_AMMO) && !HasField(FIELDMASK_AMMO)) fieldAmmo = older.fieldAmmo;
    if (older.HasField(FIELDMASK_SCALE) && !HasField(FIELDMASK_SCALE)) fieldScale = older.fieldScale;
    if (older.HasField(FIELDMASK_ALPHA) && !HasField(FIELDMASK_ALPHA | FIELDMASK_COLOR)) fieldColor.a = older.fieldColor.a;
    if (older.HasField(FIELDMASK_COLOR) && !HasField(FIELDMASK_COLOR)) { float a = HasField(FIELDMASK_ALPHA) ? fieldColor.a : older.fieldColor.a; fieldColor = older.fieldColor; fieldColor.a = a; }
    if (older.HasField(FIELDMASK_NAME) && !HasField(FIELDMASK_NAME)) fieldName = older.fieldName;
    if (older.HasField(FIELDMASK_FLAGS) && !HasField(FIELDMASK_FLAGS)) fieldFlags = older.fieldFlags;
    if (older.HasField(FIELDMASK_GUNS) && !HasField(FIELDMASK_GUNS)) fieldGuns = older.fieldGuns;
    if (older.HasField(FIELDMASK_EFFECTSTATE1) && !HasField(FIELDMASK_EFFECTSTATE1)) fieldEffectState1 = older.fieldEffectState1;
    if (older.HasField(FIELDMASK_EFFECTSTATE2) && !HasField(FIELDMASK_EFFECTSTATE2)) fieldEffectState2 = older.fieldEffectState2;
    if (older.HasField(FIELDMASK_DECORATION) && !HasField(FIELDMASK_DECORATION)) fieldDecoration = older.fieldDecoration;
    if (older.HasField(FIELDMASK_GUNRANGE) && !HasField(FIELDMASK_GUNRANGE)) fieldGunRange = older.fieldGunRange;
    if (older.HasField(FIELDMASK_BULLETSPEED) && !HasField(FIELDMASK_BULLETSPEED)) fieldBulletSpeed = older.fieldBulletSpeed;
    if (older.HasField(FIELDMASK_VARIANT) && !HasField(FIELDMASK_VARIANT)) fieldVariant = older.fieldVariant;
    // previous is used to filter 2-tuple updates, but if we merge one into ourselves
    // then we need to be sure they are both 3-tuple updates.
    fieldMask |= older.fieldMask;
  }
}

/// <summary>
/// Byte-backed kill reasons; Unknown is 0, the default, and the 22 members run up to
/// UnitScriptException at 21.
/// </summary>
public enum KillReason : byte {
  Unknown,
  OutOfView,
  Destroyed,
  BulletDestroyed,
  LootBagDestroyed,
  DestroyedKillFamily,
  DestroyedKillChildren,
  DestroyedKillDescendants,
  DestroyedFromAI,
  DestroyedSelfDestruct,
  DestroyedFromDamage,
  Fizzled,
  Disconnected,
  OffMap,
  Stale,
  NoDamage,
  ChangePlane,
  RESETTING_STATE,
  Colonial,
  LootBagCollected,
  LootBagTimeout,
  UnitScriptException
}

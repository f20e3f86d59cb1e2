/// <summary>
/// Serializable movement codes, thirteen members numbered 0 to 12; the default zero value is
/// Loiter.
/// </summary>
[System.Serializable]
public enum MoveCode {
  Loiter,
  OrbitMarker,
  PatrolMarker,
  PursueAny,
  TowardsMarker,
  EvadeAny,
  EscortUnitType,
  KeepDistanceAny,
  WingmanUnitType,
  FollowUnitType,
  Rotate,
  RotateToAbsAngle,
  DirectTowardsMarker
}

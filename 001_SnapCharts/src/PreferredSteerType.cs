/// <summary>
/// Three steer types numbered 0 to 2; the default zero value is Default.
/// </summary>
public enum PreferredSteerType {
  Default,
  Relative,
  Absolute
}

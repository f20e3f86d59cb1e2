/// <summary>
/// Two modes; Manually is 0, the default, and Automatic is 1.
/// </summary>
public enum MainGunShootingType {
  Manually,
  Automatic
}

/// <summary>
/// Five change kinds numbered 0 to 4; None is the default value.
/// </summary>
public enum DLChangeType {
  None,
  Add,
  Remove,
  Substitute,
  Transpose
}

/// <summary>
/// Three trash modes numbered 0 to 2; a default value reads as Auto.
/// </summary>
public enum ItemDropTrashMode {
  Auto,
  Never,
  Always
}

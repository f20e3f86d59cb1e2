/// <summary>
/// Serializable enum with two members: Sleep is 0 and Normal is 1.
/// </summary>
[System.Serializable]
public enum ActionCode {
  Sleep,
  Normal
}

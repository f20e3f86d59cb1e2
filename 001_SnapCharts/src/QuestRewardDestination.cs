/// <summary>
/// Three destinations numbered 0 to 2; the default zero value is InventoryOrGround.
/// </summary>
public enum QuestRewardDestination {
  InventoryOrGround,
  InventoryOrStorageOrGround,
  GroundOnly
}

/// <summary>
/// Seven notification kinds numbered 0 to 6; the default zero value is Collected.
/// </summary>
public enum InventoryNotificationType
{
    Collected,
    Equipped,
    AutoEquipped,
    Consumed,
    Purchased,
    Full,
    AutoInventoryReplace
}

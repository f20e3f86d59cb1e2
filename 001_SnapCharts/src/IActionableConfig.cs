/// <summary>
/// Contract for an action config: Perform runs it for an actor, a trigger slot, elapsed time and a
/// target short id. IsPossibleToConsume returns false and an error through out, Consume also takes
/// a GameServer, and EnsureHasActionID takes a base name and an index for ActionID.
/// </summary>
public interface IActionableConfig
{
    float EnergyCost { get; }
    ShieldReaction ReactToShield { get; }
    void Perform(UnitScript actor, EquipmentSlot trigger, float elapsed, int targetShortId);
    void EnsureHasActionID(string baseName, int uniqueIndex);
    string ActionID { get; }
    bool IsCooldownSyncd { get; }
    string CooldownSyncTarget { get; }
    void Consume(GameServer gameServer, UnitScript us, InventoryItem item, PlayerRecord playerRecord, PlaneRecord planeRecord);
    bool IsPossibleToConsume(UnitScript us, InventoryItem item, PlayerRecord playerRecord, PlaneRecord planeRecord, out string error);
    bool IsLockingSlotUntilRelease();
    bool OnlyTriggersOnPress { get; }
    string PhantasmName { get; }
}

/// <summary>
/// A single shared action config for superspeed, exposed through Instance. Performing it hands the
/// elapsed time to the actor's doSuperspeed; it costs no energy, reacts to holds as well as
/// presses, uses the fixed ID and phantasm name "superspeed", and cannot be consumed.
/// EnsureHasActionID does nothing because the ID is fixed.
/// </summary>
class SuperSpeedConfig : SyncableActionConfig
{
    public static readonly SuperSpeedConfig Instance = new SuperSpeedConfig();

    #region IERROR
    public override bool OnlyTriggersOnPress
    {
        get { return false; }
    }

    public override float EnergyCost
    {
        get { return 0; }
    }

    public override ShieldReaction ReactToShield
    {
        get { return ShieldReaction.Perform; }
    }

    public override string PhantasmName
    {
        get { return "superspeed"; }
    }

    public override string ActionID
    {
        get { return "superspeed"; }
    }

    public override void Perform( UnitScript actor, EquipmentSlot trigger, float elapsed, int targetShortId )
    {
        actor.doSuperspeed( elapsed );
    }

    public override void Consume( GameServer gameServer, UnitScript us, InventoryItem item, PlayerRecord playerRecord, PlaneRecord planeRecord )
    {
    }

    public override bool IsPossibleToConsume( UnitScript us, InventoryItem item, PlayerRecord playerRecord, PlaneRecord planeRecord, out string error )
    {
        error = null;
        return false;
    }

    public override void EnsureHasActionID( string baseName, int uniqueIndex )
    {
    }
    #endregion
}

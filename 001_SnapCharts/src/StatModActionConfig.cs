/*
 * An action config that, when performed, applies stat modifiers to the acting unit and answers
 * stat queries from its mods array. Perform first stores the actor's plane level, pilot level and
 * nearby player count on this config, and the modifier getters read those stored values when a mod
 * is leveled by one of those sources. It is not consumable: IsPossibleToConsume always returns
 * false and Consume does nothing.
 */
using VeldeNia.Common;
using UnityEngine;

[ConfigAllowMissing]
public class StatModActionConfig : SyncableActionConfig, ICooldownConfig, IStatModifierProvider
{
    public string name;            // Must have a unique name to look it up by
    public float cost;             // How much it takes from energy
    public float duration;         // How long the buff lasts
    public float cooldown;         // How long before it can be reused
    public bool doesNotSpamOnKeepingPressed; // if the key is kept down, it will not auto trigger

    public bool cooldownStartsOnRelease;

    public bool onlyTriggersOnPress; // Ignore hold events

    public StatMod[] mods;             // Subsets of [unified_fire, unified_rl, throttle]

    #region IERROR
    public override bool OnlyTriggersOnPress
    {
        get { return onlyTriggersOnPress; }
    }

    public override float EnergyCost
    {
        get { return cost; }
    }

    public override string PhantasmName
    {
        get { return "statmod"; }
    }

    public override ShieldReaction ReactToShield
    {
        get { return ShieldReaction.Skipped; }
    }

    public override void Perform( UnitScript actor, EquipmentSlot trigger, float elapsed, int targetShortId )
    {
        var planeLevel = actor.GetPlaneLevel();
        var pilotLevel = actor.GetPilotLevel();
        var nearbyPlayers = actor.GetNearbyOtherPlayers();
        // This makes ULC and pilot level mods work... but is maybe gross?
        // Not terrible but...
        SetStatModLevels( planeLevel, pilotLevel, nearbyPlayers );
        // Levels are stored before DoStatModAction, so lookups made from then on resolve Pilot,
        // Plane and NearbyPlayers mods with this actor's values.
        actor.DoStatModAction( this, trigger );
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
        // Only fills in a name when none is configured; e.g. baseName "wing" with index 3 gives
        // "wing_buff_3".
        if ( string.IsNullOrEmpty( name ) )
        {
            name = string.Format( "{0}_buff_{1}", baseName, uniqueIndex );
        }
    }

    public override string ActionID
    {
        get { return name; }
    }

    public override bool IsLockingSlotUntilRelease( )
    {
        return doesNotSpamOnKeepingPressed;
    }
    #endregion

    #region ICooldownConfig implementation
    /// <summary>
    /// The base cooldown is the buff duration, and the configured cooldown is the moddable part.
    /// </summary>
    public float CooldownBase
    {
        get { return duration; }
    }
    public float CooldownModdable
    {
        get { return cooldown; }
    }
    public string CooldownClass
    {
        get { return null; }
    }
    #endregion

    public MultiplicativeStatMod GetMultiplicativeStatModifier( string stat )
    {
        // With no mods, the identity modifier: multiply by 1.
        if ( mods == null )
        {
            return new MultiplicativeStatMod( 1 );
        }

        return StatProviderHelpers.GetMultiplicativeStatModifier( mods, stat, 1, GetLevelBySource );
    }

    public AdditiveStatMod GetAdditiveStatModifier( string stat )
    {
        if ( mods == null )
        {
            // With no mods, adding zero leaves the stat unchanged.
            return AdditiveStatMod.Zero;
        }

        return StatProviderHelpers.GetAdditiveStatModifier( mods, stat, StatModMath.Add, 1, GetLevelBySource );
    }

    public AdditiveStatMod GetPostAdditiveStatModifier( string stat )
    {
        if ( mods == null )
        {
            return AdditiveStatMod.Zero;
        }

        // Same lookup as the additive case but for PostAdd mods.
        return StatProviderHelpers.GetAdditiveStatModifier( mods, stat, StatModMath.PostAdd, 1, GetLevelBySource );
    }

    /// <summary>
    /// Resolves the level a mod scales with: Context uses the level passed by the helper, the three
    /// others use the values stored by SetStatModLevels, and any other source counts as level 1.
    /// </summary>
    private int GetLevelBySource( int contextLevel, StatMod.LevelingSource levelingSource )
    {
        switch ( levelingSource )
        {
            case StatMod.LevelingSource.Context:
                return contextLevel;
              
            case StatMod.LevelingSource.Pilot:
                return _statModLevel_pilot;
                
            case StatMod.LevelingSource.NearbyPlayers:
                return _statModLevel_nearbyPlayers;

            case StatMod.LevelingSource.Plane:
                return _statModLevel_plane;

            default:
                return 1;
        }
    }

    public void SetStatModLevels( int planeLevel, int pilotLevel, int nearbyPlayers )
    {
        _statModLevel_plane = planeLevel;
        _statModLevel_pilot = pilotLevel;
        _statModLevel_nearbyPlayers = nearbyPlayers;
    }

    /// <summary>
    /// Per-config state, not per-actor: they hold the levels from the most recent SetStatModLevels
    /// call, and start at 0.
    /// </summary>
    private int _statModLevel_plane;
    private int _statModLevel_pilot;
    private int _statModLevel_nearbyPlayers;
}

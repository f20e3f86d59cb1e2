/*
 * A consumable that changes how a plane looks: its settings hold a decoration config plus three
 * flags that reset trails, colors or livery. GetDecoration turns the config into a Decoration once
 * and caches it. Perform copies the actor's decoration, runs ApplyToDecoration with the actor's
 * variant, pushes the result through SyncDecoration and, on the client, also writes it into the
 * local player's plane record when the actor is that player's plane. IsPossibleToConsume turns the
 * item down when the plane record can't take the decoration, and Consume does nothing.
 */
using System;
using DarkConfig;
using Rewired;
using UnityEngine;


public class DecorationAction : IActionableConfig
{
    public DecorationConfig decoration;
    public bool cleanColors = false;
    public bool cleanLivery = false;
    public bool cleanTrails = false;

    /// <summary>
    /// Filled on the first GetDecoration call; nothing clears it, so later edits to decoration or a
    /// different SBConfig argument are not seen.
    /// </summary>
    private Decoration? _deco = null;
    private string name = null;

    public Decoration GetDecoration(SBConfig sbc)
    {
        if (!_deco.HasValue) {
            _deco = DecorationConfig.DecorationFromConfig(decoration, sbc);
        }
        return _deco.Value;
    }

    
    public float EnergyCost => 0;
    public ShieldReaction ReactToShield => ShieldReaction.Perform;
    public string PhantasmName => "deco";
    public bool IsCooldownSyncd => false;
    public string CooldownSyncTarget => null;
    public bool OnlyTriggersOnPress => false;

    public void EnsureHasActionID(string baseName, int uniqueIndex)
    {
        if (String.IsNullOrEmpty(name))
        {
            name = String.Format("{0}_deco_{1}", baseName, uniqueIndex);
        }
    }

    public string ActionID => name;

    private VariantConfig FindVariant(PlaneRecord plane)
    {
        var playerClassConfig = SBConfig.Instance.GetPlayerClassConfig(plane.planeClass);
        if (playerClassConfig == null)
        {
            return null;
        }
        var overrideVariant = playerClassConfig.GetVariantById(plane.planeVariant);
        if (overrideVariant == null)
        {
            return null;
        }
        return overrideVariant;
    }
    
    public void Perform(UnitScript actor, EquipmentSlot trigger, float elapsed, int targetShortId)
    {
        // Decoration is a struct, so this is a copy; the actor sees the change only through
        // SyncDecoration.
        var deco = actor._decoration;
        ApplyToDecoration(ref deco, actor.playerVariant);
        actor.SyncDecoration(deco);



        // The shortId check limits this to the local player's own plane, so other planes performed
        // on this client leave the local plane record alone.
        if(actor.gameBase.Bucket == EntityBucket.Client) // Client
        {
            var lp = GameClient.Instance.GetLocalPlayerRecord();
            if (lp != null && lp.currentPlaneRecord != null && lp.entity.shortId == actor.shortId) {
                lp.currentPlaneRecord.decoration.ApplyFrom(deco);
            }
        }
      
    }

    public void Consume(GameServer gameServer, UnitScript us, InventoryItem item, PlayerRecord playerRecord, PlaneRecord planeRecord)
    {
    }
    
    public bool IsPossibleToConsume(UnitScript us, InventoryItem item, PlayerRecord playerRecord, PlaneRecord planeRecord, out string error)
    {
        error = null;

        // A null planeRecord is turned down with the same "already applied" error as a decoration
        // that can't be applied.
        var ret = planeRecord != null && planeRecord.decoration.CouldApplyFrom(GetDecoration(SBConfig.Instance));
        if(!ret)
        {
            error = "consumable_item_error_already_applied";
        }
        return ret;
    }

    /// <summary>
    /// With no variant, eqDeco is null, so the cleaned fields end as null rather than the variant's
    /// values. With cleanColors and a variant whose colors are A, B and C, the colors are first
    /// reset to A, B and C, and only then is the configured decoration applied.
    /// </summary>
    public void ApplyToDecoration(ref Decoration deco, VariantConfig variantConfig = null)
    {
        Decoration? eqDeco = variantConfig?.GetDecoration(SBConfig.Instance);
        
        // If we only want to update data of a deco with the same id, we have to remove the deco, and then add stuff (instead of first applying and then removing the overridden values)
        if (cleanTrails)
        {
            deco.normalTrailId = null;
            deco.superTrailId = null;
            if(eqDeco != null)
            {
                deco.normalTrailId = eqDeco.Value.normalTrailId;
                deco.superTrailId = eqDeco.Value.superTrailId;
            }
        }

        if (cleanColors)
        {
            deco.color1 = null;
            deco.color2 = null;
            deco.color3 = null;
            if (eqDeco != null)
            {
                deco.color1 = eqDeco.Value.color1;
                deco.color2 = eqDeco.Value.color2;
                deco.color3 = eqDeco.Value.color3;
            }
        }

        if (cleanLivery)
        {
            deco.livery = null;
            if (eqDeco != null)
            {
                deco.livery = eqDeco.Value.livery;
            }
        }
        
        deco.ApplyFrom(GetDecoration(SBConfig.Instance));
    }

    public bool IsLockingSlotUntilRelease()
    {
        return false;
    }

    public override string ToString()
    {
        return string.Format("DecorationAction cleanColors={0} cleanLivery={1} {2}", cleanColors, cleanLivery, decoration);
    }

    /// <summary>
    /// Reuses the given instance or makes a new one. The flags and the decoration are both read
    /// from the same doc node, with deprecated or missing fields allowed in either pass.
    /// </summary>
    public static DecorationAction FromDoc(DecorationAction existing, DarkConfig.DocNode doc)
    {
        if (existing == null)
        {
            existing = new DecorationAction();
        }
        
        ConfigReifier.SetFieldsOnObject(ref existing, doc, ConfigOptions.DontErrorOnDeprecatedFields | ConfigOptions.DontErrorOnMissingFields);
        ConfigReifier.Reify<DecorationConfig>(ref existing.decoration, doc, ConfigOptions.DontErrorOnDeprecatedFields | ConfigOptions.DontErrorOnMissingFields);
        
        return existing;
    }
}

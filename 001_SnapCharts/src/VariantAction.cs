/*
 * A consumable that switches a plane to a named variant of its class. Perform does the work: when
 * the variant exists and the acting plane's class matches, it swaps art if the variant names a
 * replacement, applies the variant's decoration, syncs the variant ID and, on the client, mirrors
 * both into the local player's own plane record. Otherwise it logs and changes nothing. Consume is
 * empty. IsPossibleToConsume accepts everything while the flag is set, and without it checks the
 * class, a different current variant and that the variant exists.
 */
using System;
using UnityEngine;

public class VariantAction : IActionableConfig
{
    public string planeClass = null;
    public string variantId = null;

    private string name = null;

    /// <summary>
    /// While true, every check in IsPossibleToConsume is skipped, leaving a class mismatch for
    /// Perform to log.
    /// </summary>
    public bool ignoresRequirementsAndTriesToApply = true;

    public float EnergyCost => 0;

    public ShieldReaction ReactToShield => ShieldReaction.Perform;
    public string PhantasmName => "variant";
    public bool IsCooldownSyncd => false;
    public string CooldownSyncTarget => null;

    public bool OnlyTriggersOnPress => false;

    public void EnsureHasActionID(string baseName, int uniqueIndex)
    {
        if(String.IsNullOrEmpty(name))
        {
            name = String.Format("{0}_variant_{1}", baseName, uniqueIndex);
        }
    }

    public string ActionID => name;

    /// <summary>
    /// Returns null when either the class or the variant lookup misses.
    /// </summary>
    public static VariantConfig FindVariant(string planeClass, string variantId)
    {
        var playerClassConfig = SBConfig.Instance.GetPlayerClassConfig(planeClass);
        if (playerClassConfig == null)
        {
            return null;
        }

        var overrideVariant = playerClassConfig.GetVariantById(variantId);
        if (overrideVariant == null)
        {
            return null;
        }

        return overrideVariant;
    }

    public void Perform(UnitScript actor, EquipmentSlot trigger, float elapsed, int targetShortId)
    {
        VariantConfig overrideConfig = FindVariant(planeClass, variantId);
        if (overrideConfig != null && actor.playerClass.id == planeClass)
        {
            // A null or empty replacement name leaves the current art as it is.
            if (!String.IsNullOrEmpty(overrideConfig.artReplacement)) {
                actor.SetArtReplacement(SBConfig.Instance.ArtReplacementsConfigs.Get(overrideConfig.artReplacement));
            }
            var overrideDecoration = overrideConfig.GetDecoration(SBConfig.Instance);
            actor._decoration.ApplyFrom(overrideDecoration);
            actor.SyncVariant(variantId);

            // The shortId check limits the record update to the local player's own plane.
            if (actor.gameBase.Bucket == EntityBucket.Client) // Client
            {
                var lp = GameClient.Instance.GetLocalPlayerRecord();
                if (lp != null && lp.currentPlaneRecord != null && lp.entity.shortId == actor.shortId)
                {
                    lp.currentPlaneRecord.planeVariant = variantId;
                    lp.currentPlaneRecord.decoration.ApplyFrom(overrideDecoration);
                }
            }
        }
        else
        {
            VeldeNia.Common.Jot.Out("Did no apply the variant because the plane class did not match for player",  actor.playerAccountId);
        }
    }

    public void Consume(GameServer gameServer, UnitScript us, InventoryItem item, PlayerRecord playerRecord, PlaneRecord planeRecord)
    {
    }

    public bool IsPossibleToConsume(UnitScript us, InventoryItem item, PlayerRecord playerRecord, PlaneRecord planeRecord, out string error)
    {
        error = null;
        if (ignoresRequirementsAndTriesToApply)
        {
            return true;
        }
        
        // A null record, a different class or the same variant all give "already applied": a
        // record of class "a" already on variant "x" turns down an item for "a"/"x". This check
        // comes before the lookup, so its error takes precedence over "unusable".
        var ret = planeRecord != null && planeRecord.planeClass == planeClass && planeRecord.planeVariant != variantId;
        if (!ret)
        {
            error = "consumable_item_error_already_applied";
            return false;
        }
        if (FindVariant(planeClass, variantId) == null)
        {
            error = "consumable_item_unusable";
            return false;
        }
        
        return true;
    }
    
    public bool IsLockingSlotUntilRelease()
    {
        return false;
    }
    
    public override string ToString()
    {
        return string.Format("VariantAction class={0} variant={1}", planeClass, variantId);
    }
}

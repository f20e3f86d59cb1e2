/*
 * Damages vulnerable enemies inside the cloud at a rate of effect times damage multiplier per
 * second, scaled by frame time, while allies are left unaffected. On the server it also totals
 * each victim's physical and elemental damage, keyed by guid and skipping units marked noScribing.
 * When the cloud despawns it reports each total and then clears the table.
 */
using UnityEngine;
using System.Collections.Generic;

public class PoisonCloudScript : CloudScript {
    Dictionary<string, DamagePair> unitDamageDealt = new Dictionary<string, DamagePair>(10);

    protected override void applyAllyEffect(UnitScript unitScript) {

    }

    protected override void applyEnemyEffect(UnitScript unitScript) {
        // With a multiplier of 2, an effect of 5 and a frame time of 0.02, each call deals 0.2
        // damage.
        float dmg = _damageMultiplier * this._effect * Time.deltaTime;
        if (unitScript.isVulnerable()) {
            var pair = unitScript.takeDamage( dmg, EffectType.None, 0, owningUnit, false, DamageSource.Cloud, playerAccountId, characterId, true );
            if( gameBase.IsServer && ! unitScript.unitConfig.noScribing ) {
                var g = unitScript.guid;
                DamagePair curr;
                // The first hit on a unit stores the returned pair, and each later hit adds its
                // physical and elemental parts to the running total.
                if(!unitDamageDealt.TryGetValue(g, out curr)) {
                    curr = pair;
                } else {
                    curr.physical += pair.physical;
                    curr.elemental += pair.elemental;
                }
                unitDamageDealt[g] = curr;
            }
        }
    }

    protected override void OnDespawned() {
        // Each victim gets its own TrackCloudDamage call, and the table is cleared before the base
        // despawn so a pooled cloud starts over with empty totals.
        var it = unitDamageDealt.GetEnumerator();
        while( it.MoveNext() ) {
            GameServer.scribing.TrackCloudDamage( playerAccountId, characterId, guid,
                                                 it.Current.Key, it.Current.Value.physical, it.Current.Value.elemental );
        }
        unitDamageDealt.Clear();
        base.OnDespawned();
    }
}

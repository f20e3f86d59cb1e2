/*
 * Gives allies inside the cloud a damage boost, passing the cloud's strength and buff duration to
 * the unit; enemies get nothing because the enemy hook is empty.
 */
using UnityEngine;

public class DamageCloudScript : CloudScript {

    protected override void applyAllyEffect(UnitScript unitScript) {
        unitScript.receiveExternalDamageBoost(_effect, bufftime);
        // The server tells nearby players so their clients can show the effect, and any process
        // that is not a pure server also shows it locally.
        if (gameBase.IsServer) {
            gameBase.EntHand.SendToNearbyPlayers(ChannelIndex.BaseReliable, unitScript.transform.position,
                GeneratedDispatcher.Pack_ClientCloudEffect(UnitScript.CloudType.damageboost, 0, EffectType.None, 0, unitScript.shortId, 
                    unitScript.transform.position, bufftime));
        }
        if (gameBase.IsPureServer == false) {
            GameClient.Instance.ClientCloudEffect(UnitScript.CloudType.damageboost, 0, EffectType.None, 0, unitScript.shortId, unitScript.transform.position, bufftime);
        }
    }
    protected override void applyEnemyEffect(UnitScript unitScript) {

    }
}

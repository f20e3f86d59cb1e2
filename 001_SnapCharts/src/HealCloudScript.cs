/*
 * Heals allies inside the cloud at the effect rate per second, scaled by frame time, either with a
 * cap or without one as the config sets. Depending on the config it can also clear burning and
 * slow. On a client it reports each heal to the server, and it may send a one-time quick chat for
 * the unit it controls. The server forwards the effect to nearby players.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using Copper;

public class HealCloudScript : CloudScript {
    HashSet<int> helpedShortIds = new HashSet<int>();

    protected override void applyAllyEffect(UnitScript unitScript) {
        // Health is read before healing, so the low-health check below uses the value from before
        // this tick's heal.
        var startHealth = unitScript.getHealth();
        if (!unitScript.CanBeHealed()) {
            return;
        }

        // With an effect of 10 and a frame time of 0.02, each call heals 0.2, which adds up to 10
        // per second while the unit stays inside.
        float change = this._effect * Time.deltaTime;
        if( cloudConfig.isCappedEffect ) {
            unitScript.healDamageOnOwnerWithCap(change);
        } else {
            unitScript.healDamageOnOwner(change);
        }

        if (cloudConfig.RemovesBurning) {
            unitScript.HealBurning ();
        }

        if (cloudConfig.RemovesSlow) {
            unitScript.RemoveSlow ();
        }

        // The quick chat is sent only by the client that controls the unit, never for the cloud's
        // spawner, when its health was at or below 0.4; helpedShortIds is only ever added to, so
        // each unit triggers it once.
        if (gameBase.IsClient && unitScript.isAuthoritativeNoMirror() && spawnerShortId != unitScript.shortId) {
            var chatManager = GameClient.Instance.chatManager;
            if (chatManager != null && startHealth <= .4f && !helpedShortIds.Contains(unitScript.shortId)) {
                chatManager.DoQuickChat("B");//help me
                helpedShortIds.Add(unitScript.shortId);
            }
        }
        // Every client-side heal is reported with the amount and both the local fixed time and the
        // server game time.
        if (gameBase.IsClient) {
            gameBase.LocalPeer.SendToServer(ChannelIndex.BaseReliable,
                GeneratedDispatcher.Pack_ServerReportCloudHeal(shortId, unitScript.shortId, _effect, change, Time.fixedTime, gameBase.EntHand.GetServerGameTime()));
        }

        if (gameBase.IsServer) {
            gameBase.EntHand.SendToNearbyPlayers(ChannelIndex.BaseReliable, unitScript.transform.position,
                GeneratedDispatcher.Pack_ClientCloudEffect(UnitScript.CloudType.heal, 0, EffectType.None, 0, unitScript.shortId, 
                    unitScript.transform.position, bufftime));
        }
        if (gameBase.IsPureServer == false) {
            GameClient.Instance.ClientCloudEffect(UnitScript.CloudType.heal, 0, EffectType.None, 0, unitScript.shortId, unitScript.transform.position, bufftime);
        }
    }

    protected override void applyEnemyEffect(UnitScript unitScript) {

    }
}

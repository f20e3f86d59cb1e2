/*
 * Coroutine that puts the player back through the tutorial. It resets controls, picks a quickstart
 * plane, disconnects and rejoins the nexus, then waits for the player record and for the game to
 * be playing. Next it sends the reset commands and waits for the pilot wipe counter to change.
 * Finally it clears the quickstart settings, requests the tutorial and calls onFinish. Each wait
 * polls once per frame with no time limit.
 */
using System.Collections;
using System.Collections.Generic;
using VeldeNia.Common;
using UnityEngine;

public static class ScriptedInput {
    public static IEnumerator CoroResetToTutorial(System.Action onFinish) {
        SBConfig.Instance.GetGlobalConfig().doesSpawnTutorialOnFirstTime = false;

        InputManager.Instance.ResetControlsToDefaults();

        System.Func<bool> isConnected = delegate {
            return GameClient.Instance != null && GameClient.Instance.LocalPeer != null && GameClient.Instance.LocalPeer.IsConnected;
        };
        if (isConnected()) {
            var record = GameClient.Instance.PlayerDir.GetPlayerRecord(GameClient.Instance.LocalPeer.Id);
            int planeCount = 0;
            // A failure here falls back to the "olfaithful" plane. That covers a null record, and
            // an empty plane list where index 0 throws. In both cases planeCount stays 0.
            try {
                planeCount = record.playerData.planes.Count;
                SBConfig.Instance.quickstart.plane = record.playerData.planes[0].planeClass;
            } catch {
                SBConfig.Instance.quickstart.plane = "olfaithful";
            }
            SBConfig.Instance.quickstart.slot = "olfaithful";  // Always use olfaithful slot because we are going to RequestTutorial(true) to erase it.
            SBConfig.Instance.quickstart.variant = "default";
            // With no planes, or a record that could not be read, the slot is "new" instead.
            if (planeCount == 0) {
                SBConfig.Instance.quickstart.slot = "new";
            }
        }

        if (isConnected()) {
            GameClient.Instance.DisconnectFromServer(null);
        }

        while (isConnected()) {
            yield return null;
        }

        yield return new WaitForSeconds(0.1f);

        GameClient.Instance.AuthenticatedFindNexusAndJoinIt("status_connecting_nexus", 0.5f);

        while (!isConnected()) {
            yield return null;
        }
        // The local player's record and its playerData must arrive after reconnecting before the
        // wipe counter is read.
        while (true) {
            var r = GameClient.Instance.PlayerDir.GetPlayerRecord(GameClient.Instance.LocalPeer.Id);
            if (r != null && r.playerData != null) {
                break;
            }
            yield return null;
        }
        // Read before the reset commands, so the loop below can notice the wipe as a change in
        // this counter.
        int wipeCount = GameClient.Instance.pilotWipeCounts;

        while (GameClient.Instance.ClientUIState != GameClient.ClientUIStateEnum.PlayingGame) {
            yield return null;
        }

        // Simulate chat commands.
        GameClient.Instance.chatManager.ProcessText("/reset_tutorial");
        GameClient.Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_SlashCommand(new List<string>() { "/reset_self" }));
        yield return new WaitForSeconds(0.1f);

        while (wipeCount == GameClient.Instance.pilotWipeCounts) {
            yield return null;
        }

        // Cleared only after the wipe is seen, so the reconnect above could still use them.
        SBConfig.Instance.quickstart.plane = null;
        SBConfig.Instance.quickstart.slot = null;
        SBConfig.Instance.quickstart.variant = null;
        GameClient.Instance.ResetStoredPlaneCharacterId();

        GameClient.Instance.RequestTutorial(true);

        if (onFinish != null) {
            onFinish();
        }
    }
}

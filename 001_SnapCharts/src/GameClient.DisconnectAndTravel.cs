/*
 * Handles what the client does when it loses its game-server connection or moves to another
 * server, plus server-to-client handlers for portals, player stats, pilot skills, wipes, legal
 * notices, purchases and effect cooldowns. When the peer reports a disconnect,
 * OnDisconnectFromServer first clears per-server state through ResetConnectionState and related
 * cleanup. It then matches the reason string to choose between showing an error, looking for a
 * nexus, or retrying the same server with exponential backoff. Server switches record the target
 * in m_switchingToServer and run a coroutine that disconnects, waits for LocalPeer to become null,
 * then logs in to the new host. portalSafetyTokens is shared between SendPlayerThroughPortal and
 * ClientPortalResult, and cloudEffectTimestampedIDs between the effect timeout helpers and the
 * periodic purge.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Security.Cryptography;
using UnityEngine;
using Copper;
using VeldeNia.Common;
using PathologicalGames;
using Random = UnityEngine.Random;
using CodeStage.AntiCheat.Detectors;
using CodeStage.AntiCheat.ObscuredTypes;
using DG.Tweening;
using LitJson;
using TDYR;


public partial class GameClient : GameBase
{
    /// <summary>
    /// Registered on LocalPeer.OnDisconnected and removed again by ResetConnectionState. It always
    /// runs the cleanup block first. Then the reason strings are checked in order, and most
    /// branches end with ClearConnectionAttempt and return. A reason that matches no branch reaches
    /// the end: it retries with backoff if a connection target is still set, then clears the
    /// seen-enemy tracking and broadcasts "disconnected".
    /// </summary>
    void OnDisconnectFromServer(PeerId serverId, string reason) {
        Jot.Out("Client disconnected from server", serverId, ":", reason);

        // Reasons the client causes itself or expects, such as server switches, cancelled plane
        // selection, manual disconnects, idle kicks and quitting, are still logged but passed to
        // the reporter with needReporting false.
        var needReporting =
            (reason != "Switching to other server"
                && reason != "Canceled plane selection"
                && reason != "Client Manual Disconnect"
                && reason != "Kicking idle player from game"
                && reason != "Quitting");
        NetworkProblemReporter.Report(m_lastConnectedServer, string.Format("disconnected from game server: {0}", reason), needReporting);

        SaveFriendList();

        // Entity cleanup for this peer comes before ResetConnectionState, which unhooks the peer
        // events and resets local entity state, so no later callback reaches half-cleared state.
        EntHand.CleanupOnPeerDisconnect(serverId);
        ResetConnectionState();
        PlayerHud.Instance.ClearForServerChange();

        UICoreFocusManager.Instance.PutAwayEverything();

        // Detection is stopped on every disconnect. Nothing in this handler starts it again.
        SpeedHackDetector.StopDetection();

        // Make sure we don't try to interpret short ids we saw before
        remotePlayerCache.ClearShortIds();

        // Clear territory tiles
        m_territoryTiles = null;
        // The tile count is zeroed together with the tile array so the next server's tile stream
        // starts counting from zero.
        m_receivedTileCount = 0;
        localPlayerGuidanceTargetId = null;

        // The judge's update task is removed by name before the judge is set to null, so the
        // scheduler never calls into a cleared judge.
        InfrequentTasks.RemoveByName("connectionJudge.Update");
        ConnectionJudge = null;

        SpendABunchOfTimeManagingMemory();


        // A timeout gives up after three attempts, or when there is no last connected server to
        // fall back to. Otherwise it takes no return here and falls through to the backoff retry
        // near the end. For example, with one attempt made and a last server known, it continues
        // and later waits GetExponentialBackoff(1) before ReconnectNow.
        if (reason == "Connection timed out") {
            var maxAttempts = 3;
            Jot.Out("Connection timed out", m_numConnectionAttempts, maxAttempts);
            if (m_numConnectionAttempts >= maxAttempts || m_lastConnectedServer == null) {
                // Giving up on a nexus shows a hard error. Giving up on any other host falls back
                // to searching for a nexus, with the server-timeout status text and the 0.5 value
                // passed along.
                if (m_connectingToServer != null && m_connectingToServer.tags.Contains("nexus")) {
                    PlayerHud.Instance.ShowErrorDialog("error_dialog_connection_failure");
                    PlayerHud.Instance.JoiningServerUI.Hide();
                } else {
                    AuthenticatedFindNexusAndJoinIt("status_server_timeout", 0.5f);
                }
                ErrorTrackingIntegration.LogError("Client disconnect: timeout", String.Format("Host: {0}, Attempts: {1}", (m_connectingToServer != null) ? m_connectingToServer.ToString() : "null", m_numConnectionAttempts));
                ClearConnectionAttempt();
                return;
            }
            // With no target set, the last connected server becomes the target. This lets the
            // final m_connectingToServer check schedule the retry, and the loading image is picked
            // by whether that host is tagged "nexus".
            if (m_connectingToServer == null) {
                m_connectingToServer = m_lastConnectedServer;
                var connectingToNexus = m_connectingToServer != null && m_connectingToServer.tags.Contains("nexus");
                PlayerHud.Instance.JoiningServerUI.SetLoadingImage(connectingToNexus ? LoadingImageEnum.Nexus : LoadingImageEnum.Anywhere);
            }
        }

        if (reason == "Already connected") {

            Jot.Out("Already connected");
            PlayerHud.Instance.ShowErrorDialog("error_dialog_already_connected");
            PlayerHud.Instance.JoiningServerUI.Hide();
            ErrorTrackingIntegration.LogError("Client disconnect: already connected", String.Format("Host: {0}", (m_connectingToServer != null) ? m_connectingToServer.ToString() : "null"));
            ClearConnectionAttempt();
            return;
        }
        else if (reason == "Server full") {

            bool connectingToNexus = (m_connectingToServer != null) && m_connectingToServer.tags.Contains("nexus");

            if (connectingToNexus) {

                if(PlayerHud.Instance!=null) {
                    // The callback runs later, after ClearConnectionAttempt below has already
                    // cleared the attempt. Picking a nexus therefore sets m_connectingToServer
                    // again and marks the search as answered before connecting. A null choice,
                    // from the refresh button, starts a fresh nexus poll instead.
                    PlayerHud.Instance.OpenNexusSelection(
                        (nex) => {
 
                            if (nex != null) {
                                // client chose a this nexus to connect to in the selection panel
                                Jot.Out("Connecting to selected nexus", nex);
                                m_connectingToServer = nex.ToRegisteredHost();
                                m_findingNexusSince = Time.time;
                                m_findingNexusGotResponse = true;
                                PlayerHud.Instance.JoiningServerUI.SetLoadingImage(LoadingImageEnum.Nexus);
                                AuthenticatedConnectToServerInField();
                            }
                            else {
                                // user hit the refresh button in the selection panel
                                // just poll for a new nexus
                                Jot.Out("Nexus selection failed, so polling");
                                AuthenticatedFindNexusAndJoinIt();
                            }
                        }, true);

                    ClearConnectionAttempt();
                    return;
                }
                else {
                    Jot.Out("Nexus is full!");
                    PlayerHud.Instance.ShowErrorDialog("error_dialog_nexus_full");
                    PlayerHud.Instance.JoiningServerUI.Hide();
                    ErrorTrackingIntegration.LogError("Client disconnect: nexus full", String.Format("Host: {0}", (m_connectingToServer != null) ? m_connectingToServer.ToString() : "null"));
                }
            }
            else {
                AuthenticatedFindNexusAndJoinIt("status_server_full", 0.5f);
            }
            ClearConnectionAttempt();
            return;
        }
        else if (reason == "session_anti_addiction_disconnect") {

            // Unlike the other dialogs, this one is given text already localised through
            // TextMachine instead of a key. The joining UI is not hidden in this branch.
            PlayerHud.Instance.ShowErrorDialog(TextMachine.GetUI("session_anti_addiction_disconnect"));
            ErrorTrackingIntegration.LogError("Client disconnect: anti-addiction", String.Format("Host: {0}", (m_connectingToServer != null) ? m_connectingToServer.ToString() : "null"));
            ClearConnectionAttempt();
            return;
        }
        else if (reason == "Kicking idle player from game") {

            PlayerHud.Instance.ShowErrorDialog("error_dialog_idle_kicked");
            ErrorTrackingIntegration.LogError("Client disconnect: player was idle", String.Format("Host: {0}", (m_connectingToServer != null) ? m_connectingToServer.ToString() : "null"));
            ClearConnectionAttempt();
            return;
        }
        else if (reason == "Client version too old") {

            PlayerHud.Instance.ShowErrorDialog("error_dialog_version_old");
            ClearConnectionAttempt();
            return;
        }
        else if (reason == "Kicked") {

            Jot.Out("Can't get permission to go to nexus");
            PlayerHud.Instance.ShowErrorDialog("error_dialog_kicked");
            PlayerHud.Instance.JoiningServerUI.Hide();
            ClearConnectionAttempt();
            return;
        }
        else if (reason == "DC13") {
            Jot.Out("Account maintenance is active for player!");
            PlayerHud.Instance.ShowErrorDialog("error_dialog_account_maintenance");
            PlayerHud.Instance.JoiningServerUI.Hide();
            ClearConnectionAttempt();
            return;
        }
        else if (reason == "Invalid email address") {
            Jot.Out("Account email is valid!");
            PlayerHud.Instance.ShowInvalidEMail();
            ClearConnectionAttempt();
            return;
        }
        else if (reason.StartsWith("DC12")) {
            string reasonParam = null;
            if (reason.StartsWith("DC12:")) {
                reasonParam = reason.Substring("DC12:".Length);
                if (String.IsNullOrEmpty(reasonParam))
                {
                    reasonParam = null;
                }
            }
            Jot.Out("Maintenance mode is active for non-admin players!", reasonParam);
            PlayerHud.Instance.ShowErrorDialog((reasonParam != null) ? "error_dialog_maintenance_msg" : "error_dialog_maintenance",
                                               reasonParam);

            PlayerHud.Instance.JoiningServerUI.Hide();
            ClearConnectionAttempt();
            return;
        }
        else if (reason == "Pool's Closed" || reason == "DC10" || reason == "DC09") {

            bool connectingToNexus = (m_connectingToServer != null) && m_connectingToServer.tags.Contains("nexus");
            if (connectingToNexus) {
                Jot.Out("Can't get permission to go to nexus");
                PlayerHud.Instance.ShowErrorDialog("error_dialog_permission_not_granted");
                PlayerHud.Instance.JoiningServerUI.Hide();
            }
            else {
                AuthenticatedFindNexusAndJoinIt();
                ErrorTrackingIntegration.LogError("Client disconnect: " + reason, String.Format("Host: {0}", (m_connectingToServer != null) ? m_connectingToServer.ToString() : "null"));
            }
            ClearConnectionAttempt();
            return;
        }

        // list of server reasons we basically want to completely stop
        switch (reason) {
            case "DC01":
            case "DC02":
            case "DC03":
            case "DC04":
            case "DC05":
            case "DC06":
            case "Can't spawn that plane":
            case "Can't spawn that variant":
            case "DC08":
            case "DC11":
                Jot.Out("Server deliberately disconnected.  Exiting.");
                PlayerHud.Instance.ShowErrorDialog("error_dialog_deliberate_disconnection", reason);
                PlayerHud.Instance.JoiningServerUI.Hide();
                ErrorTrackingIntegration.LogError("Client disconnect: " + reason, String.Format("Host: {0}", (m_connectingToServer != null) ? m_connectingToServer.ToString() : "null"));
                ClearConnectionAttempt();
                return;
        }

        // These reasons send the client to any nexus rather than back to the same host. "Quitting"
        // is included even though it is excluded from problem reporting above.
        if (reason == "Server shutdown" || reason == "Server is closed" || reason == "Quitting" || reason == "You got lucky this time") {

            // Joining a nexus to get some advice
            Jot.Out("Reconnecting any nexus");
            AuthenticatedFindNexusAndJoinIt();
            ClearConnectionAttempt();
            return;
        }
        else if (m_connectingToServer != null) {
            Jot.Out("Waiting ", GetExponentialBackoff(m_numConnectionAttempts), "before retrying");
            SetClientUIState(ClientUIStateEnum.LoggingIn);
            PlayerHud.Instance.JoiningServerUI.Show();
            PlayerHud.Instance.JoiningServerUI.SetText("status_reconnecting", string.Format(TextMachine.GetUI("status_reconnecting_subtitle"), m_numConnectionAttempts + 1));
            this.Delay(GetExponentialBackoff(m_numConnectionAttempts), ReconnectNow);
        }

        EntHand.alreadyTrackedSeeEnemy.Clear();

        Messenger.Broadcast("disconnected");
    }

    /// <summary>
    /// Unhooks all three peer callbacks so the old peer can no longer raise events into this
    /// client. It then resets local entities, despawns the local unit if it is active, disables the
    /// HUD and rebuilds PlayerDir from scratch. It is called from OnDisconnectFromServer, so the
    /// pilot portrait is cached here before the player record is discarded with the old PlayerDir.
    /// </summary>
    void ResetConnectionState() {
        if (LocalPeer != null) {
            LocalPeer.OnConnected -= OnConnectToServer;
            LocalPeer.OnDisconnected -= OnDisconnectFromServer;
            LocalPeer.OnConnectionFailed -= OnConnectionToServerFailed;
        }
        Jot.Out("ResetConnectionState");
        EntHand.LocalReset("Disconnected From Server");

        if (UnitScript.localPlayerUnit != null && UnitScript.localPlayerUnit.activeInHierarchy) {
            // The unit goes back to the "Units" pool instead of being destroyed, and only when it
            // is active, so an inactive pooled unit is not despawned twice.
            PoolManager.Pools["Units"].Despawn(UnitScript.localPlayerUnit.transform);
        }
        PlayerHud.Instance.Enable(false);

        // Cache pilot portrait (if we have access to it)
        if (GetLocalPlayerRecord() != null) {
            var localPlayerRecord = GetLocalPlayerRecord();
            if (localPlayerRecord.playerData != null && localPlayerRecord.playerData.pilot != null) {
                m_cachedPilotPortrait = localPlayerRecord.playerData.pilot.portrait;
            }
        }

        PlayerDir = new PlayerDir(false, this);
        m_welcomeReceivedFrom = PeerId.None;
        ClientUIState = ClientUIStateEnum.Initial;
        // The UI and plane-selection states are reset together so the next connection starts from
        // Initial with no plane selection in progress.
        m_planeSelectionStateMachine.ChangeState(PlaneSelectionEnum.None);

        CleanupChatManager();

        // Both per-server lookups are cleared because they are keyed by ids that are only
        // meaningful on the server just left.
        portalSafetyTokens.Clear();
        lastLandmarkPingFrom.Clear();
    }

    public void ClientReceiveStoreContent(string storeId, List<StoreShelve> shelves)
    {
        StoreManager.UpdateStoreContent(storeId, shelves);
    }

    /// <summary>
    /// A null reason becomes "Client Manual Disconnect", which OnDisconnectFromServer excludes from
    /// problem reporting. Returns at once when LocalPeer is already null.
    /// </summary>
    public void DisconnectFromServer(string reason = null) {
        if (reason == null) {
            reason = "Client Manual Disconnect";
        }

        if (LocalPeer == null) {
            // already disconnected. so can't disconnect twice
            return;
        }

        Jot.Out("Disconnect From Server", reason);

        // The attempt is cleared before disconnecting, so the disconnect callback sees no pending
        // target for this deliberate disconnect.
        ClearConnectionAttempt();

        // The peer list is copied into an array first, so the loop does not enumerate the live
        // collection while each peer is force-disconnected.
        PeerId[] copyOfConnectedPeers = LocalPeer.GetConnectedPeers().ToArray();
        foreach (var serverId in copyOfConnectedPeers) {
            LocalPeer.Disconnect(serverId, reason, forceDisconnect: true);
        }
    }

    public event Action ClientReturningToNexus;
    public event Action<CancellationToken> ClientEnteredPortal;

    /// <summary>
    /// Uses the globally configured starting class to look up its config and that config's basic
    /// tutorial level. It then enters the first-tutorial UI state through OnPlaneFirstChoice.
    /// </summary>
    public void ShowFirstPlaneChoice() {
        var startingPlaneClass = globals.startingPlaneClass;
        var playerClassConfigs = SBConfig.Instance.GetPlayerClassConfigs();
        var config = playerClassConfigs.GetDefault(startingPlaneClass, null);
        var levelId = config.basicTutorial;
        OnPlaneFirstChoice(startingPlaneClass, levelId);
    }

    /// <summary>
    /// Stores the chosen tutorial dungeon for later use and switches the UI to the initial tutorial
    /// state.
    /// </summary>
    void OnPlaneFirstChoice(string className, string tutorialDungeon) {
        requestedTutorialDungeon = tutorialDungeon;
        SetClientUIState(ClientUIStateEnum.InitialTutorialDung);
    }

    public void ClientNotificationGiveCurrencyForPilotXp(int currencyVal, string currencyId, int pilotXp, MessageInfo info) {
        PlayerHud.ShowInfo(TextMachine.FormatSafeUI("info_currency_for_pilot_xp", currencyVal, TextMachine.GetStoreCurrencyName(currencyId), pilotXp));
    }

    public void SendPlayerToTutorial(string tutorialDungeon) {
        LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerSendMeToTutorial(tutorialDungeon));
    }

    /// <summary>
    /// The request is sent first and ClientReturningToNexus is raised afterwards, so listeners
    /// react without waiting for the server's answer.
    /// </summary>
    public void SendPlayerToOtherNexus(string procId) {
        LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerSendMeToOtherNexus(procId));
        if (ClientReturningToNexus != null) {
            ClientReturningToNexus();
        }
    }

    public void SendPlayerToNexus() {
        LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerSendMeToNexus());
        if (ClientReturningToNexus != null) {
            ClientReturningToNexus();
        }
    }

    public void SendMarkDungeonFinished() {
        LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_SendMarkDungeonFinished());
    }

    public void SendResetDungeonFinished() {
        LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_SendResetDungeonFinished());
    }

    /// <summary>
    /// Each portal short id keeps a single reusable token. On a repeat entry the previous token is
    /// cancelled first, so anything still holding it from the last attempt sees the cancellation.
    /// Reset then arms the same object again. Listeners receive the token before the request is
    /// sent, and the caller gets the same token back.
    /// </summary>
    public CancellationToken SendPlayerThroughPortal(int portalShortId) {
        var token = portalSafetyTokens.GetDefault(portalShortId, null);
        if (token == null) {
            token = new CancellationToken(CancelStartState.Cancellable);
            portalSafetyTokens[portalShortId] = token;
        }
        else {
            token.EnsureCancelled();
        }
        token.Reset();

        if (ClientEnteredPortal != null) {
            ClientEnteredPortal(token);
        }
        SetClientUIState(ClientUIStateEnum.EnteringPortal);
        LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerSendMeThroughPortal(portalShortId));
        return token;
    }

    [Message]
    public void ClientPortalResult(int portalShortId, bool result) {
        if (!result) {
            var token = portalSafetyTokens.GetDefault(portalShortId, null);
            if (token != null) {
                token.EnsureCancelled();
            }

            ChatPanel.Instance.AddText(TextMachine.GetUI("error_portal"), Color.red);
            if (ClientUIState == ClientUIStateEnum.EnteringPortal) {
                DoCameraBlack(false, 0f);
                SetClientUIState(ClientUIStateEnum.PlayingGame);
            }
        }
        var record = EntHand._knownUnits.GetDefault(portalShortId);
        if (record != null) {
            var p = record.entity as Portal;
            if (p != null) {
                p.OnPortaledAUnit(UnitScript.localPlayerUnit);
            }
        }
    }

    // let the client know the server gave it something
    [Message]
    public void ClientNotificationGiveProduct(GeneralID playerId, string planeId, string storeId, string sectionId, string productId, MessageInfo info) {
        var localRecord = GetLocalPlayerRecord();
        if (localRecord != null) {
            var localUnlockedPlanes = localRecord.playerData == null || localRecord.playerData.planes == null 
                ? null : localRecord.playerData.planes.FirstOrDefault((it) => it.CharacterId == planeId);
            StoreManager.GiveProductClient(localRecord, localUnlockedPlanes, storeId, sectionId, productId);
        }
    }


    [Message]
    public void ClientSwitchToServer(RegisteredHost server) {
        if (server != null && server.Id != PeerId.None) {
            SwitchToServer(server);
        }
        else {
            ErrorTrackingIntegration.LogError("Bad host, we shouldn't be trying to switch to this", String.Format("Host: {0}", (server != null) ? server.ToString() : "null"));
        }
    }

    /// <summary>
    /// Switches to server.  Disconnect from current server, then connect to
    /// otherServer.
    /// </summary>
    public void SwitchToServer(RegisteredHost server) {
        // Only one switch or connection may be in progress. A second request while
        // m_switchingToServer or m_connectingToServer is set is dropped with a warning, not
        // queued.
        if (server == null || server.Id == PeerId.None) {
            Jot.Out("Skipping switch to null server");
            return;
        }
        if (m_switchingToServer != null) {
            Jot.Warn("Not switching to ", server, "because we're already switching to", m_switchingToServer);
            return;
        }
        if (m_connectingToServer != null) {
            Jot.Warn("Not switching to ", server, "because we're already connecting to", m_connectingToServer);
            return;
        }

        // Record that we are switching servers
        m_switchingToServer = server;
        Jot.Out("Switching to server", server);
        StartCoroutine(SwitchToServerCoro());
    }

    /// <summary>
    /// The camera is blacked out before disconnecting, and the coroutine yields one frame per loop
    /// until LocalPeer is null. The target is read from the field after the wait, and is cleared
    /// only once it is known to be valid, right before the login.
    /// </summary>
    IEnumerator SwitchToServerCoro() {
        // Fade our camera out
        DoCameraBlack(true, 0);

        // Disconnect from current server
        DisconnectFromServer("Switching to other server");

        // Wait for us to actually disconnect
        while (LocalPeer != null) {
            yield return null;
        }

        // Connect to other server
        var server = m_switchingToServer;
        // If the target field was cleared during the wait, the coroutine stops with
        // m_switchingToServer still null, and no connection is started.
        if (server == null || server.Id == PeerId.None) {
            Jot.Out("Server we were switching to became null");
            yield break;
        }
        m_switchingToServer = null;
        PlayerHud.Instance.JoiningServerUI.SetText("status_joining_server");
        LoginThenJoinServer(server);
    }

    /// <summary>
    /// Sends the stored session ticket together with the build number and username. Without a
    /// ticket it only logs and sends nothing.
    /// </summary>
    public void AuthenticatePlayerToServer() {
        Jot.Out("AuthenticatePlayer");
        var sessionTicket = this.Persist.GetSessionTicket();

        if (sessionTicket != null) {
            var clientBuild = GameVersion.buildNumber();
            // Authenticate with session ticket
            LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerSetSessionTicket(sessionTicket, clientBuild, this.Persist.GetUsername()));
        }
    }

    [Message]
    public void IncrementPlayerStats(
        PeerId playerId, int unitShortId, float health, float energy, Vector3 position, bool capHealthEffect) {

        // if this stat gain message isn't for me, then ignore it
        if (LocalPeer.Id != playerId) {
            return;
        }

        var record = EntHand.GetUnitRecord(unitShortId);
        if (record == null || record.entity == null) {
            Jot.Warn("Got IncrementPlayerStats for unknown player unit " + unitShortId);
            return;
        }

        var unit = record.entity as UnitScript;
        if (unit == null) {
            Jot.Warn("Null UnitScript on player unit " + unitShortId);
            return;
        }

        if (health > 0) {
            if (capHealthEffect) {
                // capHealthEffect picks the capped heal over the plain one.
                unit.healDamageWithCap(health);
            }
            else {
                unit.healDamage(health);
            }
            // The health animation is skipped when position is Vector3.zero. The energy animation
            // below has no such check.
            if (PlayerHud.Instance != null && position != Vector3.zero) {
                PlayerHud.Instance.AnimateStatFromWorld(position, EquipmentSlot.Health);
            }
        }
        if (energy > 0) {
            unit.rechargeEnergy(energy);
            if (PlayerHud.Instance != null) {
                PlayerHud.Instance.AnimateStatFromWorld(position, EquipmentSlot.Energy);
            }
        }
    }

    public event Action OnPlayerSkillsUpdated;
    [Message]
    public void UpdatePlayerSkills(int loadoutIndex, Dictionary<string, int> newSkills) {
        var playerRecord = GetLocalPlayerRecord();
        if (playerRecord == null) {
            return;
        }

        var pilot = playerRecord.GetPilot();
        if (pilot == null) {
            return;
        }

        pilot.UpdateSkillsOnClient(loadoutIndex, newSkills);
        if (OnPlayerSkillsUpdated != null)
        {
            OnPlayerSkillsUpdated();
        }
    }

    [Message]
    public void TriggerPlayerSkill(SkillTriggerType trigger, float amount) {
        var playerRecord = GetLocalPlayerRecord();
        if (playerRecord == null) {
            return;
        }

        var pilot = playerRecord.GetPilot();
        if (pilot == null) {
            return;
        }

        pilot.OnTrigger(trigger, amount);
    }

    public event Action<string> OnSkillChangeError;
    [Message]
    public void ClientSkillChangeError(string id) {
        if (OnSkillChangeError != null) {
            OnSkillChangeError(id);
        }
    }

    [Message]
    public void ClientPilotCheatState(bool state) {
        var playerRecord = GetLocalPlayerRecord();
        if (playerRecord == null) {
            return;
        }

        var pilot = playerRecord.GetPilot();
        if (pilot == null) {
            return;
        }

        pilot.cheat = state;
    }

    [Message]
    public void ClientWipePilot(MessageInfo info) {
        if (info.SenderId != LocalPeer.ServerId) {
            return;
        }

        var record = GetLocalPlayerRecord();
        if (record != null) {
            var pilot = record.GetPilot();
            if (pilot != null) {
                pilot.WipeLocally();
            }
        }

        PlayerHud.Instance.SyncScore(0, 1);
        Utils.Log("Your pilot has been wiped.");

        // Wiping a pilot should also wipe your plane progress
        var playerUnit = UnitScript.localPlayerUnitScript;
        if (playerUnit != null) {
            playerUnit.WipeCachedStatMods();
        }

        pilotWipeCounts++;
    } 

    [Message]
    public void ClientWipePlaneProgress(MessageInfo info) {
        if (info.SenderId != LocalPeer.ServerId) {
            return;
        }

        PlayerHud.Instance.SyncScore(0, 1);
        Jot.Out("Your plane's progress has been wiped.");
        if (UnitScript.localPlayerUnit != null) {
            UnitScript.localPlayerUnitScript.WipeCachedStatMods();
        }
    }

    [Message]
    public void ClientUpdateLegalNoticeAcceptances(Dictionary<string, LegalNoticeAcceptance> acceptances) {
        // Replaces the whole acceptance dictionary and re-evaluates which notice to show. Returns
        // early while the player data has not arrived yet.
        AssertClient();
        Jot.Msg("legal", "ClientUpdateLegalNoticeAcceptances", acceptances.Count);
        var record = PlayerDir.GetPlayerRecord(LocalPeer.Id);
        if (record.playerData == null) {
            return;
        }

        record.playerData.legalNoticeAcceptances = acceptances;
        CheckLegalNotices();
    }

    /// <summary>
    /// Shows the first configured notice that requires acceptance and is not accepted, then
    /// returns, so at most one notice is up at a time. A notice counts as accepted when its
    /// dateModified is not later than the stored timestamp: modified at 100 and accepted at 90
    /// means it is shown again. If every required notice is accepted, the notice is hidden.
    /// </summary>
    private void CheckLegalNotices() {
        var record = GetLocalPlayerRecord();
        if (record == null || record.playerData == null) {
            return;
        }

        var legalNotices = SBConfig.Instance.legalNotices;
        var acceptances = record.playerData.legalNoticeAcceptances;

        foreach (var legalNotice in legalNotices) {
            var id = legalNotice.id;
            var requireAcceptance = legalNotice.requireAcceptance;
            if (!requireAcceptance) {
                continue;
            }

            var accepted = false;
            var acceptance = acceptances.GetDefault(id);
            if (acceptance != null && legalNotice.dateModified <= acceptance.timestamp) {
                accepted = true;
            }

            if (accepted) {
                continue;
            }

            PlayerHud.Instance.ShowLegalNotice(id);
            return;
        }

        PlayerHud.Instance.HideLegalNotice();
    }

    /// <summary>
    /// Short id 0 is never on timeout. An entry counts only while its stored end time is strictly
    /// after Time.time. An expired entry is removed when it is found here. For example, set at time
    /// 10 with length 2, the entry stores 12: at 11 it returns true, and at 12 it returns false and
    /// removes the entry.
    /// </summary>
    bool IsEntityOnEffectTimeOut(int shortId) {
        if (shortId != 0) {
            var timeout = 0.0f;
            if (cloudEffectTimestampedIDs.TryGetValue(shortId, out timeout)) {
                if (timeout > Time.time) {
                    return true;
                }
                cloudEffectTimestampedIDs.Remove(shortId);
            }
        }
        return false;
    }

    /// <summary>
    /// Stores an absolute end time, overwriting any earlier timeout for that id. Id 0 is ignored,
    /// matching the check in IsEntityOnEffectTimeOut.
    /// </summary>
    void SetEntityOnEffectTimeout(int shortId, float timeoutLength) {
        if (shortId != 0) {
            cloudEffectTimestampedIDs[shortId] = Time.time + timeoutLength;
        }
    }

    /// <summary>
    /// The server payload is parsed as JSON only when present. Only a faulted request is broadcast
    /// from here, with isFaulted true. Successful completion is broadcast by
    /// ClientRequestBuyCurrencyPackageCompleted.
    /// </summary>
    public void ClientRequestBuyCurrencyPackage(string transactionId, string payment, GeneralID accountId, string currentPackageId, string serverPayloadForClient) {

        var serverPayloadJson = serverPayloadForClient == null ? null : JsonMapper.ToObject(serverPayloadForClient);
        this.payment.Request(transactionId, payment, accountId, currentPackageId, serverPayloadJson).OnComplete += (t) => {
            if (t.IsFaulted) {
                Messenger.Broadcast("buycurrencypackage.complete", transactionId, true, t.Fault.Message);
            }
        };
    }

    /// <summary>
    /// Passes the stat index, time and value to the PlayerScript on the local player's unit, once
    /// both record and unit exist.
    /// </summary>
    public void ClientReceiveReliableStats(int idx, float time, float number, MessageInfo info) {
        var record = GetLocalPlayerRecord();
        if (record != null && record.unit != null) {
            var ps = record.unit.GetComponent<PlayerScript>();
            ps.NotifyReliableStats(idx, time, number);
        }
    }

    /// <summary>
    /// Re-broadcasts the server's completion result on the same "buycurrencypackage.complete"
    /// channel as the local fault path.
    /// </summary>
    public void ClientRequestBuyCurrencyPackageCompleted(string transactionId, bool isFaulted, string error) {
        Jot.Msg("store", "buy currency transaction complete", transactionId, !isFaulted ? "OK" : "ERROR", error);
        Messenger.Broadcast("buycurrencypackage.complete", transactionId, isFaulted, error);
    }

    /// <summary>
    /// Runs at most once per EFFECT_CLEANOUT_INTERVAL. It catches expired entries that
    /// IsEntityOnEffectTimeOut never got to see again.
    /// </summary>
    void PurgeEffectTimestamps() {
        if (Time.time < nextEffectCleanoutTime) {
            return;
        }

        // Expired keys are collected first and removed after the loop, because the dictionary
        // cannot be changed while it is being enumerated. The list is created only if something
        // has expired, so a pass with nothing to remove allocates nothing.
        List<int> keysToRemove = null;
        nextEffectCleanoutTime = Time.time + EFFECT_CLEANOUT_INTERVAL;
        foreach (var pair in cloudEffectTimestampedIDs) {
            if (pair.Value <= Time.time) {
                if (keysToRemove == null) {
                    keysToRemove = new List<int>();
                }
                keysToRemove.Add(pair.Key);
            }
        }

        if (keysToRemove != null) {
            for (var i = 0; i < keysToRemove.Count; ++i) {
                cloudEffectTimestampedIDs.Remove(keysToRemove[i]);
            }
        }
    }
}

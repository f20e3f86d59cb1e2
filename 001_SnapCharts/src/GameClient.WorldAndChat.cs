/*
 * Handles server-to-client messages for joining a world, territory tiles, speech, chat, instant
 * effects and remote player data on the game client. A welcome message records the current and
 * previous server and sets up the territory grid and quest state. Its join handling runs once per
 * server process id. Later tile batches fill the same grid and feed the placement systems. Speech
 * is routed by AISpeechFormat flags to dialogue, bubbles or the chat panel, while proximity chat
 * is shown locally by the sender at once and the server echo is then skipped. Instant effects are
 * queued with a server time and drained at most ten per call by ShowInstantEffectsFromQueue.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;

using VeldeNia;
using VeldeNia.Common;
using DarkConfig;
using Copper;


public partial class GameClient : GameBase
{
    [Message(MessageSemantic.Normal)]
    public void ClientWelcomeMessage(
        string terrainName, float terrainCellSize, float terrainWorldRadius, int wallsPerCell,
        ServerRole serverRole, string procId, string procName, string scenario,
        int clientHostSpace, PlayerData playerData, string worldId, int bossesInitial, int bossesRemaining, MessageInfo info)
    {
        // A welcome from any peer other than the server this peer is connected to is logged and
        // ignored, and the client starts over by finding and joining a nexus, so none of the state
        // below is touched.
        if (info.SenderId != LocalPeer.ServerId)
        {
            Jot.Error(String.Format("Received welcome from a different server, {0}, than we were connected to: {1}", info.SenderId, LocalPeer.ServerId));
            AuthenticatedFindNexusAndJoinIt("status_connecting_nexus");
            return;
        }

        PlayerHud.Instance.JoiningServerUI.Hide();
        ClearConnectionAttempt();

        // Captured before the Prev* fields are overwritten, so it still holds the
        // previous-previous server name that the final-boss failure branch further down restores
        // temporarily.
        var prevProcName = this.PrevConnectedServerProcName;
        // The Prev* fields shift only when the process id changes. A repeated welcome from the
        // same process leaves them pointing at the server before it rather than at itself.
        if (ConnectedServerProcId != procId)
        {
            PrevConnectedServerRole = ConnectedServerRole;
            PrevConnectedServerProcId = ConnectedServerProcId;
            PrevConnectedServerProcName = ConnectedServerProcName;
            PrevConnectedServerScenario = ConnectedServerScenario;
        }
        ConnectedServerRole = serverRole;
        ConnectedServerProcId = procId;
        ConnectedServerProcName = procName;
        ConnectedServerScenario = scenario;

        Jot.Out("Welcome from", info.SenderId, serverRole, procId, procName, scenario, playerData, "host space", clientHostSpace);

        // Terrain and host-space setup is done only on a pure client. A host that is also the
        // server already owns this state.
        if (!IsServer)
        {
            Jot.Out("Client welcome", terrainName, terrainCellSize, terrainWorldRadius, info.SenderId, clientHostSpace, playerData);
            SetupTerrainTiles(terrainCellSize, terrainWorldRadius, wallsPerCell);
            ImportTerrainConfig(terrainName);
            EntHand.shortIdSystem.ClaimHostSpace(clientHostSpace);
        }

        PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(LocalPeer.Id);
        playerRecord.playerData = playerData;
        playerRecord.accountId = playerData.accountId;

        Jot.Msg("quests", "QuestsOnWelcome", String.Format("quests={0}, prevQuests={1}", playerData.currentQuests.Count, playerData.prevQuests.Count));
        QuestManager.Instance.ProcessInstancesFromPlayerData(playerRecord);

        // Join handling runs once per server process id, because ConnectedServerProcIdJoinHandled
        // is set to the current id at the end of this block. A second welcome from the same
        // process skips quest notifications and the OnWelcomeMessageReceived event.
        if (ConnectedServerProcId != ConnectedServerProcIdJoinHandled)
        {
            // The branches are checked in order. A final-boss dungeon may switch the active quest,
            // a World server may announce a new island quest, and arriving from a World server
            // does nothing. Only arriving from a final-boss dungeon whose island quest was not
            // completed reports the quest as failed.
            if (ConnectedServerScenario == "DungeonFinalBoss")
            {
                if (globals.questIslandQuestMakeActiveOnFinalBoss || playerData.activeQuestId.StartsWith(QuestManager.ISLAND_QUEST_PREFIX))
                    SetPlayerActiveQuest(QuestManager.Instance.GetConnectedIslandQuestId(playerRecord));
            }
            else if (ConnectedServerRole == ServerRole.World)
            {
                if (SBConfig.Instance.GetGlobalConfig().questIslandQuestRequirements.IsSatisfied(playerRecord, DateTime.UtcNow))
                    DialogueManager.Instance.QuestNotify(QuestNotifyType.New, null, null);
            }
            else if ( !string.IsNullOrEmpty(PrevConnectedServerProcId) && PrevConnectedServerRole == ServerRole.World )
                ;
            else if (PrevConnectedServerScenario == "DungeonFinalBoss" && !IslandQuestCompleted)
            {
                // Puts the earlier server name back into PrevConnectedServerProcName only while
                // the Failed notification is raised, then restores the current value, so the field
                // is unchanged once the branch ends.
                var currentProcName = PrevConnectedServerProcName;
                PrevConnectedServerProcName = prevProcName;
                DialogueManager.Instance.QuestNotify(QuestNotifyType.Failed, null, null);
                PrevConnectedServerProcName = currentProcName;
            }
            // Reset on every new server process, so completing the island quest or showing the
            // nexus hint must happen again on the next server.
            IslandQuestCompleted = false;
            NexusHintShown = false;

            ConnectedServerProcIdJoinHandled = ConnectedServerProcId;

            if (OnWelcomeMessageReceived != null)
                OnWelcomeMessageReceived(playerRecord);
        }

        this.m_welcomeReceivedFrom = info.SenderId;

        PhantasmBinding.WorldId = worldId;

        NumWorldBossesInitial = bossesInitial;
        NumWorldBossesRemaining = bossesRemaining;

        // The JoiningServer UI state is ended only while that state is active. Otherwise a welcome
        // received in another state would cut that state short.
        if (m_welcomeReceivedFrom.IsValid && ClientUIState == ClientUIStateEnum.JoiningServer)
            EndClientUIState(ClientUIStateEnum.JoiningServer);

        this.timeConnectedToServer = Time.time;

        Messenger.Broadcast("welcome");

        if (ChatPanel.Instance != null)
        {
            // The welcome line is added to chat only when the process id matches a known nexus
            // entry that has a non-empty name. Other servers get no chat line.
            var nexus = KnownNexusList.FirstOrDefault(it => it.procId == procId);
            if (nexus != null && !string.IsNullOrEmpty(nexus.procName))
                ChatPanel.Instance.AddText(TextMachine.FormatSafe(TextMachine.GetUI("welcome_to_nexus_server"), nexus.procName), WelcomeTextColor, null, 0);
        }

        this.CheckLegalNotices();

        // Speed-hack detection starts half a second later, and only if a valid welcome sender is
        // still recorded by then.
        this.Delay(0.5f, () =>
        {
            if (m_welcomeReceivedFrom.IsValid) //this will only give authorative results when we don't suffer load
                CodeStage.AntiCheat.Detectors.SpeedHackDetector.StartDetection(OnClientInputHold);
        });
    }

    private void SetupTerrainTiles(float cellSize, float worldRadius, int wallsPerCell)
    {
        // The grid is built once, on the first call. Later calls with different cell size or
        // radius keep the existing grid. Its origin offset is cellSize/2·√2, so a cell size of 10
        // gives an offset of about 7.07 on the y axis.
        if (m_territoryTiles == null)
        {
            m_territoryTiles = new SpatialGrid<TerritoryTile>(cellSize, worldRadius,
            new Vector2(0f, cellSize / 2f * Mathf.Sqrt(2f)), 45f);
        }
    }



    [Message(MessageSemantic.Normal)]
    public void ClientReceiveTerrainTiles(float cellSize, float worldRadius, int wallsPerCell,
    List<TerritoryTile> tiles)
    {
        // Tiles can arrive in several batches, and each batch writes into the same grid, keyed by
        // each tile's point.
        SetupTerrainTiles(cellSize, worldRadius, wallsPerCell);

        TerritoryTileConfigContainer itemConfig = SBConfig.Instance.GetTerritoryConfigs();
        for (int i = 0; i < tiles.Count; i++)
        {
            var tile = tiles[i];
            // The territory name is resolved from config before the tile is stored, so the grid
            // holds tiles that already carry their names.
            tile.LookupTerritoryName(itemConfig);
            m_territoryTiles.Set(tile, tile.pt);
        }

        // The placement systems and the autopilot are given the grid only for the first batch. If
        // the first batch is empty the count stays 0, so the next batch assigns them instead.
        if (m_receivedTileCount == 0)
        {
            if (GroundPlacement.Instance != null)
            {
                GroundPlacement.Instance.SetSpawnGrid(m_territoryTiles);
            }
            LightPlacement.Instance.SetSpawnGrid(m_territoryTiles);

            if (autopilot != null)
            {
                autopilot.SetSpawnGrid(m_territoryTiles);
            }
        }

        m_receivedTileCount += tiles.Count;

        GroundPlacement g = GroundPlacement.Instance;
        AirPlacement a = AirPlacement.Instance;

        // After storing, each new tile's cell center is refreshed in ground and air placement.
        // This is skipped for whichever placement instance is absent.
        for (int i = 0; i < tiles.Count; i++)
        {
            TerritoryTile tile = tiles[i];
            Vector2 pos = m_territoryTiles.GetCellCenter(tile.pt);
            if (g != null)
            {
                g.RefreshPosition(pos);
            }
            if (a != null)
            {
                a.RefreshPosition(pos);
            }
        }
    }

    public SpatialGrid<TerritoryTile> GetTerritoryTiles()
    {
        return m_territoryTiles;
    }

    [Message(MessageSemantic.Normal)]
    public void ClientReceiveServerStats(int frameNumber, float frameTime, float updateTime, float fixedTime, float graphicsTime, bool wasGC)
    {
        // The stored frameTime is the sum of fixedTime and updateTime, so fixed 4 ms and update 6
        // ms are charted as 10.
        PlayerHud.Instance.serverTimeChart.frames.Add(new FramePerfRecord { frameNumber = frameNumber, frameTime = fixedTime + updateTime, updateTime = updateTime, graphicsTime = graphicsTime, wasGC = wasGC });
    }

    private void SetupChatManager(string username)
    {
        chatManager.Init(username);
    }

    private void CleanupChatManager()
    {
    }

    /// <summary>
    /// True in both the login and join-server UI states, so callers see a single joining flag
    /// across the two steps.
    /// </summary>
    public bool IsJoining
    {
        get { return ClientUIState == ClientUIStateEnum.LoggingIn || ClientUIState == ClientUIStateEnum.JoiningServer; }
    }

    /// <summary>
    /// Creates an autopilot only when turning on with none present and drops it only when turning
    /// off with one present. Any other call leaves the current instance as it is.
    /// </summary>
    public void SetAutopilot(bool state)
    {
        if (state && autopilot == null)
        {
            autopilot = new PlayerAutopilot();
        }
        else if (!state && autopilot != null)
        {
            autopilot = null;
        }
    }

    public void ResetStoredPlaneCharacterId()
    {
        m_storedPlaneCharacterId = null;
    }

    private void ResetClient()
    {
        // The stored plane character id is cleared before disconnecting, so nothing that runs
        // during the disconnect can reuse it.
        ResetStoredPlaneCharacterId();
        DisconnectFromServer();
    }

    public void RequestTutorial(bool ignoreCheck)
    {
        // With ignoreCheck true the check is called with its first flag off and its result is
        // ignored, so the tutorial is always requested. With ignoreCheck false it is requested
        // only when the check passes.
        bool shouldGiveTutorial = IsInitialTutorialPossible(!ignoreCheck, true);
        if (ignoreCheck || shouldGiveTutorial)
        {
            // The basic tutorial of the class a new player starts with, as the first plane choice
            // sends the player to.
            requestedTutorialDungeon = SBConfig.Instance.GetPlayerClassConfig(globals.startingPlaneClass).basicTutorial;
            this.SetClientUIState(ClientUIStateEnum.InitialTutorialDung);
        }
    }

    [Message(MessageSemantic.Normal)]
    public void ClientShowPlaneSelection()
    {
        SetClientUIState(ClientUIStateEnum.CharacterSelection);
    }

    [Message(MessageSemantic.Normal)]
    public void ClientTeleportToCoordinatesAfterTime(Vector2 coordinates, float rotation, float afterTime)
    {
        StartCoroutine(TeleportToCoordinatesCoro(coordinates, rotation, afterTime));
    }

    /// <summary>
    /// Keeps the local player's unit safe from the moment the message arrives until
    /// globals.teleportSafety seconds after the teleport. It does this by holding a cancellable
    /// token through both waits.
    /// </summary>
    IEnumerator TeleportToCoordinatesCoro(Vector2 coordinates, float rotation, float afterTime)
    {
        if (UnitScript.localPlayerUnit == null)
            yield break;
        var us = UnitScript.localPlayerUnitScript;
        var teleporting = new CancellationToken(CancelStartState.Cancellable);
        us.makeSafeWhile(teleporting, "tp to coords");
        yield return new WaitForSeconds(afterTime);
        // If the unit was destroyed during the wait, the token is cancelled so the safe state is
        // not left pending and no teleport happens.
        if (us == null)
        {
            teleporting.Cancel();
            yield break;
        }
        // A rotation outside ±360 keeps the unit's current facing, so a value of 999 teleports the
        // unit without turning it.
        if (rotation > 360f || rotation < -360f)
        {
            rotation = Utils.RotationFromTransform(us.transform);
        }

        us.TeleportToCoordsNextFrame(coordinates, rotation);

        yield return new WaitForSeconds(globals.teleportSafety);
        teleporting.EnsureCancelled();
    }

    /// <summary>
    /// Resolves a display name in this order: a dialogue name from any portrait other than
    /// "player", then the local player for "player", then the unit looked up by shortId. A player
    /// unit with cached remote data uses its player name, and any other unit uses its template's
    /// name. Returns null when no entity is found.
    /// </summary>
    public string GetSpeechName(int shortId, string portrait)
    {
        //Get Name of Who's Talking
        string name = null;
        if (!string.IsNullOrEmpty(portrait) && portrait != "player")
            name = TextMachine.GetDialogueName(portrait);
        else
        {
            Entity entity = portrait == "player" ? UnitScript.localPlayerUnitScript : null;
            if (entity == null)
                entity = EntHand._lookupUnitNoRequest(shortId);

            if (entity != null)
            {
                UnitScript unitScript = entity as UnitScript;
                var playerData = unitScript != null && unitScript.playerAccountId.IsValid ? GetPlayerData(unitScript.playerAccountId) : null;
                if (playerData != null)
                    name = playerData.playerName;
                else
                    name = TextMachine.GetUnitName(entity.templateName);
            }
        }
        return name;
    }

    [Message(MessageSemantic.Normal)]
    public void ClientShowUnitChat(int shortId, string text, float lifetime,
    AISpeechFormat format, string portrait, string audio)
    {
        // Lowercasing here lets GetSpeechName match "player" whatever case the server sent.
        if (!string.IsNullOrEmpty(portrait))
            portrait = portrait.ToLower();

        //Get Name of Who's Talking
        string userName = GetSpeechName(shortId, portrait);

        // AISpeechFormat is a bit set. The Dialogue bit alone sends the line to the dialogue
        // system, and the bubble and chat flags are then ignored.
        bool speakAsDialogue = (format & AISpeechFormat.Dialogue) > 0;
        if (speakAsDialogue)
        {
            //Dialogue Case
            var batch = new BatchSpeechData
            {
                format = format,
                portrait = portrait,
                message = text,
                lifetime = lifetime,
                delay = 0,
                audio = audio
            };
            DialogueManager.Instance.BatchSpeech(shortId, batch, 0f);
        }
        else
        {
            //Speech Bubble Case
            if (SpeechBubbleManager.Instance == null)
            {
                Jot.Out("No speech bubble manager for speech", shortId, text);
                return;
            }
            // The bubble and the chat line are controlled by separate hide flags, so a line can
            // appear in one, both or neither.
            bool showInSpeechBubble = (format & AISpeechFormat.HideSpeechBubble) == 0;
            if (showInSpeechBubble)
            {
                bool isDialogue = ((format & AISpeechFormat.DialogueBubble) > 0);
                SpeechBubbleManager.Instance.AddBubble(shortId, text, lifetime, isDialogue);
            }
            bool showInChat = (format & AISpeechFormat.HideInChat) == 0;
            if (ChatPanel.Instance != null)
            {
                // Speech goes to chat only when a speaker name was resolved. The colour is halfway
                // between red and white, which is (1, 0.5, 0.5).
                if (showInChat && userName != null)
                {
                    ChatPanel.Instance.AddText(text, Color.Lerp(Color.red, Color.white, 0.5f), userName, 0);
                }
            }
        }
    }

    [Message(MessageSemantic.Normal)]
    public void ClientShowBatchSpeech(int shortId, List<BatchSpeechData> speech)
    {
        DialogueManager.Instance.BatchSpeech(shortId, speech);
    }

    public bool ShowBarkSpeech(string barkKey, string portrait)
    {
        // Seeded from the current UTC time, so repeated barks pick varied lines. Returns false
        // when the key yields no text, and nothing is shown then.
        var rng = Rng.Create(DateTime.UtcNow);
        string text = TextMachine.GetBark(barkKey, ref rng);
        if (text != null)
        {
            text = TextMachine.ReplacePlaceholders(text);
            float lifetime = QuestManager.GetDialogueLifetime(text);
            var batch = new BatchSpeechData
            {
                format = AISpeechFormat.Dialogue,
                portrait = portrait,
                message = text,
                lifetime = lifetime,
                delay = 0,
            };
            // Sent with shortId 0, since a bark belongs to no unit.
            DialogueManager.Instance.BatchSpeech(0, batch, 0f);
            return true;
        }
        return false;
    }

    [Message(MessageSemantic.Normal)]
    public void ClientCameraShake(float level, float time)
    {
        // Records when the last server-driven shake happened before the shake starts on the main
        // camera's CameraScript.
        lastServerCameraShakeAt = Time.time;
        Camera.main.GetComponent<CameraScript>().Shake(level, time);
    }

    [Message(MessageSemantic.Normal)]
    public void ClientSetNumBossesRemaining(int numBosses)
    {
        NumWorldBossesRemaining = numBosses;
        PlayerHud.Instance.SetBossesRemaining(numBosses);
    }

    #region Instant Effects

    public override void TriggerInstantEffect(UnitScript source, string fxName, Vector3 offset = default(Vector3), float scale = 1f)
    {
        // Only effects sourced from the local player's plane are triggered, and they are sent
        // through TriggerLocalInstantEffect. Arrival of a teleport also stamps
        // timeTeleportCompleted.
        if (source != null && source.isLocalPlayerPlane)
        {
            TriggerLocalInstantEffect(fxName, offset, scale);
            if (fxName == "teleport_arrive")
            {
                timeTeleportCompleted = Time.time;
            }
        }
    }

    public void TriggerLocalInstantEffect(string effectName, Vector3 offset = default(Vector3), float scale = 1f)
    {
        AssertClient();

        if (UnitScript.localPlayerUnitScript == null)
        {
            return;
        }

        var unitID = UnitScript.localPlayerUnitScript.shortId;
        // An unknown effect name does nothing. A known one is sent to the server for others and
        // also queued locally at once, so the local player does not wait for a round trip.
        var fx = SBConfig.Instance.instantEffects.byName.GetDefault(effectName);
        if (fx != null)
        {
            LocalPeer.SendToServer(ChannelIndex.Chat,
            GeneratedDispatcher.Pack_ServerShowInstantEffect(
            new InstantEffectRequest { shortID = unitID, fxID = fx.ID, offset = offset, scale = scale }
            ));
            ClientInstantEffect(new InstantEffectRequest { shortID = unitID, fxID = fx.ID, offset = offset, scale = scale });
        }
    }

    [Message(MessageSemantic.Normal)]
    public void ClientInstantEffect(InstantEffectRequest req)
    {
        // A serverTime of 0 means the request is unstamped, so it is stamped with the current
        // server game time and becomes due at once.
        if (req.serverTime == 0)
            req.serverTime = EntHand.GetServerGameTime();
        m_instantEffectsQueue.Add(req);
    }

    void ShowInstantEffectsFromQueue()
    {
        // Sorted with the request type's own ordering. The loop stops at the first entry still in
        // the future, so later entries wait for a later call.
        m_instantEffectsQueue.Sort();
        float now = EntHand.GetServerGameTime();
        // The count is fixed before the loop, so entries re-added to the end during this pass are
        // not processed until the next call.
        int raceCount = m_instantEffectsQueue.Count;
        int total = 10;
        int used = 0;
        // At most ten entries are consumed per call. Each consumed entry increments used, and the
        // RemoveRange at the end drops exactly that prefix.
        while (used < raceCount && used < total)
        {
            var fx = m_instantEffectsQueue[used];
            if (fx.serverTime > now)
                break;

            used++;

            var unit = EntHand._lookupUnitNoRequest(fx.shortID);
            // If the unit is not known yet, the entry is appended again while it is under 0.5 s
            // old, and it is still counted as consumed. Example: an entry stamped 0.2 s ago is
            // retried next call, while one stamped 0.6 s ago is dropped.
            if (unit == null)
            {
                if ((now - fx.serverTime) < 0.5f) //only try for 0.5 seconds - note: serverTime of event needs to be somewhat accurate. maybe it should be server time of the unit?
                    m_instantEffectsQueue.Add(fx);
                continue;
            }

            var info = SBConfig.Instance.instantEffects.byID.GetDefault(fx.fxID);
            if (info == null)
            {
                Jot.Warn("Received unknown instant", fx.fxID, "for", unit);
                // The unknown entry is already counted in used, so the RemoveRange below drops it
                // along with the other consumed entries.
                continue;
            }

            effectSequenceManager.StartSequence(info, unit, fx.offset, fx.scale);

            // A level-up effect also refreshes the cached remote data of the player it played on,
            // so their new level is fetched.
            if (fx.fxID == SBConfig.Instance.instantEffects.byName.GetDefault("playerLevelUp").ID)
            {
                Entity u = EntHand._lookupUnitNoRequest(fx.shortID);
                UnitScript script = u as UnitScript;
                if (script != null && script.playerAccountId.IsValid)
                    remotePlayerCache.RefreshPlayerData(script.playerAccountId);
            }

            // Player units additionally play the effect through their own script on top of the
            // sequence started above.
            PlayerScript pscript = unit as PlayerScript;
            if (pscript != null)
            {
                pscript.PlayFX(fx.fxID);
            }
        }
        m_instantEffectsQueue.RemoveRange(0, used);
    }

    #endregion

    /// <summary>
    /// Calls Refresh on every loot bag among the known units. Other unit types are skipped.
    /// </summary>
    public void TriggerItemRefresh()
    {
        foreach (var unitRecord in EntHand._knownUnits)
        {
            if (unitRecord.Value.entity is LootBagScript)
            {
                (unitRecord.Value.entity as LootBagScript).Refresh();
            }
        }
    }

    [Message(MessageSemantic.Normal)]
    public void ClientReceiveRemotePlayerData(int unitShortId,
    GeneralID accountId, string playerName, bool isAdmin, int planeLevel, Pilot pilot, Inventory.StandardInventory stdInv,
    string serverName, bool isJoinable)
    {
        // Data for an invalid account id is dropped before reaching the cache.
        if (!accountId.IsValid)
        {
            return;
        }
        RemotePlayerData data = new RemotePlayerData
        {
            unitShortId = unitShortId,
            accountId = accountId,
            playerName = playerName,
            isAdmin = isAdmin,
            lastSeenPlaneLevel = planeLevel,
            pilot = pilot,
            stdInv = stdInv,
            serverName = serverName,
            isJoinable = isJoinable
        };

        remotePlayerCache.ReceivePlayerData(data);

        // The unit may not be known yet, and then null is passed as the player's unit.
        Entity unit = EntHand._lookupUnitNoRequest(data.unitShortId);
        remotePlayerCache.UpdatePlayerUnit(data.accountId, unit as UnitScript);
    }

    [Message(MessageSemantic.Normal)]
    public void ClientReceiveAbsenceOfRemotePlayerData(GeneralID accountId)
    {
        if (!accountId.IsValid)
        {
            return;
        }

        Jot.Out("ClientReceiveAbsenceOfRemotePlayerData", accountId);

        // The server reported no data for this account, so the cache stops asking for it.
        remotePlayerCache.StopRequestingThisPlayersData(accountId);
    }

    public RemotePlayerData GetPlayerData(Entity entity)
    {
        UnitScript script = entity as UnitScript;
        // Returns null for non-unit entities and for units without a valid player account, and
        // only queries the cache otherwise.
        if (script == null || !script.playerAccountId.IsValid)
        {
            return null;
        }
        return remotePlayerCache.GetPlayerData(script.playerAccountId);
    }

    public RemotePlayerData GetPlayerData(GeneralID accountId)
    {
        return remotePlayerCache.GetPlayerData(accountId);
    }

    [Message(MessageSemantic.Normal)]
    public void ClientReceiveFriendData(FriendData friendData, MessageInfo info)
    {
        // Friend data arriving before a friend list exists is discarded.
        if (friendList == null)
            return;

        friendList.ReceiveFriendData(friendData);
    }

    public void TeleportToPlayerServer(RemotePlayerData target)
    {
        // The target is stored before the request is sent so it is available when the move to the
        // other server completes.
        teleportOnJoinTarget = target;
        LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerSendMeToPlayerServer(target.accountId));
    }

    public string FleshOutQuickChat(string description, short quickChatId)
    {
        // An unknown quick-chat id returns the description unchanged. The "__finalboss__"
        // description uses its own final-boss text.
        var qc = SBConfig.Instance.QuickChatConfigs.Get(quickChatId);
        if (qc == null) { return description; }
        if (description == "__finalboss__")
        {
            return TextMachine.GetUI(qc.text_key_finalboss);
        }
        bool hasDescription = !string.IsNullOrEmpty(description);
        var key = hasDescription ? qc.text_key : qc.text_key_empty;
        var localized = string.Empty;
        // A description is tried as a unit name first and, if that returns it unchanged, as a
        // dungeon name. A dungeon lookup that gives "name" falls back to the raw description. An
        // empty description uses the empty-text key with an empty argument.
        if (hasDescription)
        {
            localized = TextMachine.GetUnitName(description);
            if (localized == description)
            {
                localized = TextMachine.GetDungeonName(description);
                if (localized == "name") { localized = description; }
            }
        }
        // With no key configured the raw description is returned. Otherwise the localized key is
        // formatted with the resolved name.
        if (string.IsNullOrEmpty(key))
            return description;
        else
            return String.Format(TextMachine.GetUI(key), localized);
    }

    public void SendProximityChat(string text, string quickChat)
    {
        // Nothing is sent without a local player record or an entity to speak from.
        var plRec = GetLocalPlayerRecord();
        if (plRec == null)
        {
            return;
        }

        var pRec = plRec.currentPlaneRecord;
        Entity pUnit = plRec.entity;
        if (pUnit == null)
        {
            return;
        }
        // An unknown quick-chat name yields analytics id 0 and net id 0, so the message is sent as
        // plain text.
        var qc = SBConfig.Instance.QuickChatConfigs.Get(quickChat);
        var analyticsId = qc == null ? 0 : qc.analytics_id;
        short quickChatId = qc == null ? (short)0 : qc.netIdShort;
        scribing.TrackClientSendChat(text, analyticsId, plRec.accountId,
        pRec == null ? null : pRec.characterId, pUnit == null ? (float?)null : pUnit.transform.position.x, pUnit == null ? (float?)null : pUnit.transform.position.y);
        // Sent to the server, then shown locally right away with the pilot level as rank.
        // ClientProximityChat later skips the echo of this sender's own message unless the server
        // sets showToSelf.
        LocalPeer.SendToServer(ChannelIndex.Chat, GeneratedDispatcher.Pack_ServerProximityChat(text, quickChatId));
        ProximityChatImpl(pUnit.shortId, plRec.playerData.playerName, text, quickChatId, plRec.pilotLevel, Vector3.zero);
    }

    [Message(MessageSemantic.Normal)]
    public void ClientProximityChat(int senderShortId, GeneralID accountId, string userName, string text, short quickChatId, bool showToSelf, int rank, Vector3 offset)
    {
        Jot.Out("ClientProximityChat", senderShortId, userName, text, quickChatId);
        if (friendList.IsBlocked(accountId))
        {
            return;
        }
        //Don't show to yourself since client saw it locally first
        if (!showToSelf && UnitScript.localPlayerUnitScript != null &&
        senderShortId == UnitScript.localPlayerUnitScript.shortId)
        {
            return;
        }
        // Messages with neither text nor a quick-chat id are dropped before display and before the
        // autopilot sees them.
        if (string.IsNullOrEmpty(text) && quickChatId == 0)
            return; // no text, no emote.  nothing to see here,
        ProximityChatImpl(senderShortId, userName, text, quickChatId, rank, offset);
        if (autopilot != null)
        {
            autopilot.TryToReactToChat(senderShortId, userName, text);
        }
    }


    UTask<string> FilterTextContent(string text)
    {
        return UTask<string>.CreateCompletedT(text);
    }

    void ProximityChatImpl(int senderShortId, string userName, string text,
    short quickChatId, int rank, Vector3 offset)
    {
        ProximityChatImplUnfiltered(senderShortId, userName, text, quickChatId, rank, offset);
    }

    void ProximityChatImplUnfiltered(int senderShortId, string userName, string text,
        short quickChatId, int rank, Vector3 offset)
    {
        string displayed = text;
        // For a quick chat the text is only its description, so the displayed line is built from
        // config, and the sender's ping time is recorded.
        if (quickChatId != 0)
        {
            displayed = FleshOutQuickChat(text, quickChatId);
            lastLandmarkPingFrom[senderShortId] = Time.time;
        }

        #region Bubbles
        var cfg = (QuickChatConfig)null;
        if (quickChatId != 0)
        {
            cfg = SBConfig.Instance.QuickChatConfigs.Get(quickChatId);
            // An unknown quick-chat id stops here, after the ping time is recorded, so neither a
            // bubble nor a chat line appears.
            if (cfg == null)
            {
                Jot.Error("unknown quick chat ", quickChatId);
                return;
            }
        }

        // Sender id 0 gets no bubble but still reaches the chat panel below.
        if (senderShortId != 0)
        {
            if (quickChatId != 0)
            {
                SpeechBubbleManager.Instance.AddQuickChat(senderShortId, displayed, quickChatId, cfg.duration, text, offset);
            }
            else
            {
                // Free text is censored and escaped for rich text before it goes into a bubble,
                // and its lifetime comes from the same sanitized string.
                string sanitizedText = StringExtensions.EscapeForUnityRichText(TextCensor.SanitizeString(displayed));
                SpeechBubbleManager.Instance.AddBubble(senderShortId, sanitizedText, QuestManager.GetDialogueLifetime(sanitizedText), false);
            }
        }
        #endregion

        #region Chat Text
        //Add Proximity Chat Text to the Chat Panel
        if (quickChatId == 0)
        {
            // Censored as the bubble is; the panel escapes it itself.
            ChatPanel.Instance.AddText(TextCensor.SanitizeString(displayed), Color.white, userName, rank);
        }
        else if (cfg.isInChat)
        {
            // Quick chats reach the panel only when their config sets isInChat, tinted halfway
            // between white and yellow.
            ChatPanel.Instance.AddText(displayed, Color.Lerp(Color.white, Color.yellow, 0.5f), userName, rank);
        }
        #endregion
    }

    public bool IsLandmarkPingedRecently(int shortId)
    {
        // Only checks that a ping from this shortId was ever recorded. The stored time is not
        // compared here.
        return lastLandmarkPingFrom.ContainsKey(shortId);
    }

    [Message(MessageSemantic.Normal)]
    public void ClientReceiveText(string textToSend, ClientTextType type)
    {
        Jot.Out("Server", type, ":", textToSend);

        // Only ServerSays messages are added to chat, after their slash codes are localized.
        bool isChatMessageType = type == ClientTextType.ServerSays;
        if (isChatMessageType && ChatPanel.Instance != null)
        {
            var color = type == ClientTextType.AuditResult ? Color.blue : Color.yellow;
            if (type == ClientTextType.ServerSays)
                textToSend = LocalizeServerChatMessage(textToSend);
            ChatPanel.Instance.AddText(textToSend, color, "Server");
        }

		// For event start and end, the text is the schedule event's name. Unknown events and
		// events hidden from clients show nothing.
		if (type == ClientTextType.EventStarted || type == ClientTextType.EventEnded)
		{
			string name = textToSend;
            var sEvent = EntHand.scheduleRunner.Events.GetDefault(name);
            if (sEvent == null || !sEvent.IsVisibleToClient)
				return;

			var pool = PathologicalGames.PoolManager.Pools["ClientOnly"];
			var prefab = pool.prefabs["LoreTextClient"];

			Vector3 playerPos = ClientEventManager.FindLocalPlayerPosition();
			// The lore text is spawned at the player and then moved to a free spot, found within
			// the event's radius of the player and its distance from walls.
			var spawnInstance = pool.Spawn(prefab, playerPos, Quaternion.identity);
			LoreText loreText = spawnInstance.GetComponent<LoreText>();

			Vector3 spawnInFrontOfPlayer = ClientEventManager.FindNearbyFreePosition(playerPos, sEvent.LoreWithinRadiusOfPlayer, sEvent.LoreDistanceFromWall);
			loreText.transform.position = spawnInFrontOfPlayer;

			switch (type)
			{
				case ClientTextType.EventStarted:
					loreText.SetupEventStart(name);
					break;
				case ClientTextType.EventEnded:
					loreText.SetupEventEnd(name);
					break;
			}
			loreText.DespawnAfterVisibleDuration(sEvent.LoreDuration);
		}
	}

    /// <summary>
    /// Turns slash-prefixed codes into localized text, checking prefixes in order. For example
    /// "/countdown/key/30" splits into ["key","30"] and becomes FormatSafeUI("key", 30). Text
    /// without a known prefix is returned as is.
    /// </summary>
    string LocalizeServerChatMessage(string message)
    {
        if (String.IsNullOrEmpty(message))
            return message;
        if (message.StartsWith("/server_status/"))
        {
            return TextMachine.GetUI(message.Substring("/server_status/".Length));
        }
        if (message.StartsWith("/countdown/"))
        {
            var pieces = message.Substring("/countdown/".Length).Split('/');
            // int.Parse throws on a non-numeric count, and a missing piece throws an index error.
            return TextMachine.FormatSafeUI(pieces[0], int.Parse(pieces[1]));
        }
        if (message.StartsWith("/brag/"))
        {
            var pieces = message.Substring("/brag/".Length).Split('/');
            // A brag kind other than "brag" or "brag_enemy" matches no later prefix and is
            // returned unchanged.
            if (pieces[0] == "brag")
                return String.Format(TextMachine.GetUI(pieces[0]), pieces[1]);
            else if (pieces[0] == "brag_enemy")
                return String.Format(TextMachine.GetUI(pieces[0]), pieces[1], TextMachine.GetUnitName(pieces[2]));
        }
        if (message.StartsWith("/setpiece_spawn/"))
        {
            string templateName = message.Substring("/setpiece_spawn/".Length);
            return TextMachine.GetPopupSetpieceField(templateName, "announceOnSpawn");
        }
        if (message.StartsWith("/setpiece_death/"))
        {
            string templateName = message.Substring("/setpiece_death/".Length);
            return TextMachine.GetPopupSetpieceField(templateName, "announceOnDeath");
        }
        if (message.StartsWith("/final_boss/"))
        {
            // The parsed number is appended to the key, so "/final_boss/2" reads
            // "island_new_final_boss2".
            int num = int.Parse(message.Substring("/final_boss/".Length));
            return TextMachine.GetUI("island_new_final_boss" + num);
        }
        if (message.StartsWith("/boss/"))
        {
            var pieces = message.Substring("/boss/".Length).Split('/');
            var final = TextMachine.GetUI(pieces[0]);
            // The boss template fills {bossname} with the unit's localized name and {quantity}
            // with the third piece as sent, so "/boss/key/unit/3" puts 3 in the text.
            final = final.Replace("{bossname}", TextMachine.GetUnitName(pieces[1]));
            final = final.Replace("{quantity}", pieces[2]);
            return final;
        }
        //otherwise, return.
        return message;
    }

    [Message(MessageSemantic.Normal)]
    public void ReceiveCurrentSubterritoryName(string name, MessageInfo info)
    {
        EntHand.LogNetwork("ReceiveTerritoryName", name);

        if (UnitScript.localPlayerUnitScript != null)
        {
            UnitScript localPlayer = UnitScript.localPlayerUnitScript;
            localPlayer.currentSubterritoryName = name;
        }

        // The name is also kept in a static field, even when no local player unit exists at the
        // moment.
        UnitScript.storedSubterritoryName = name;

    }

    [Message(MessageSemantic.Normal)]
    public void ClientCargoFull()
    {
        Utils.LogWarning("Cannot unequip! Cargo is full.");
    }

    [Message(MessageSemantic.Normal)]
    public void ClientReceiveAIDebug(int shortId, string msg)
    {
        // Only the latest AI debug id and text are kept, and each message replaces the previous
        // one.
        this.currentAIDebugId = shortId;
        this.currentAIDebugString = msg;
    }

    [Message(MessageSemantic.Normal)]
    public void ClientChooseGuidanceTarget(int shortId)
    {
        AssertClient();

        Jot.Msg("quests", "ClientChooseGuidanceTarget", shortId);

        // An id of 0 clears the guidance target. Any other id is set and a lookup of that unit is
        // forced.
        if (shortId == 0)
            localPlayerGuidanceTargetId = null;
        else
        {
            localPlayerGuidanceTargetId = shortId;
            ForceUnitLookup(shortId);
        }
    }
}

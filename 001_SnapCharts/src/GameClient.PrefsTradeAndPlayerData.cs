using System;
using System.Collections.Generic;
using UnityEngine;
using Copper;
using VeldeNia.Common;

/// <summary>
/// The client's preferences, focus and cursor lock, the anti-cheat callbacks, conversations,
/// secure trade and the player data updates the server sends.
/// </summary>
public partial class GameClient : GameBase
{
    public enum ClientTextType : byte
    {
        ServerSays,
        EventStarted,
        EventEnded,
        AuditResult
    }

    /// <summary>
    /// The preference stores the position, so the order is the stored value.
    /// </summary>
    public enum CursorLockModes
    {
        Always,
        Never,
        Fullscreen
    }

    const float EFFECT_CLEANOUT_INTERVAL = 5f;
    const float CLOUD_EFFECT_TIMEOUT = 1f;

    public static PhantasmBinding scribing;

    public static readonly int[] s_screenshotScales = new int[] { 1, 2, 4 };

    // Once per session, whichever server the client is on.
    static bool s_hasShownEarlyAccessMessage;
    static bool s_hasShownNewsThisSession;

    static readonly List<int> s_resetPending = new List<int>();

    public ClientPreferences Preferences { get; private set; }

    public bool HasFocus { get; private set; } = true;

    UGUISecureTrade m_secureTrade;

    /// <summary>
    /// Pushes the stored preferences into the live objects at start. A client that renders
    /// nothing has no HUD or camera for them to reach.
    /// </summary>
    void SetUpFromPrefs()
    {
        if (!GlobalConfig.doesRender)
            return;

        Preferences.TriggerSideEffects();
        Preferences.Force30FPS = Preferences.Force30FPS;
        ReApplyCursorLockMode();
    }

    public void ReApplyCursorLockMode()
    {
        // The setter applies the mode, so storing the same value applies it again.
        Preferences.CursorLockState = Preferences.CursorLockState;
    }

    public void ApplicationDotQuit()
    {
        Jot.Out("Quit requested");
        Application.Quit();
    }

    public bool IsTeleportAllowedOnMap()
    {
        return clientMapInfo == null || !clientMapInfo.isTeleportDisabled;
    }

    /// <summary>
    /// Called by the obscured cheating detector. The HUD's integrity pass sets both values and then
    /// tampers with an obscured value; a working detector calls this at once, so both read 0 again
    /// when the pass checks them.
    /// </summary>
    public static void OnClientInputDown()
    {
        if (Instance != null)
            Instance.statusFlag = 0;
        if (PlayerHud.Instance != null)
            PlayerHud.Instance.terrainValue = 0;
    }

    /// <summary>
    /// Called by the speed hack detector; the server is told with code 3, as the HUD's integrity
    /// pass tells it codes 4 and 5.
    /// </summary>
    public static void OnClientInputHold()
    {
        if (Instance == null || Instance.LocalPeer == null)
            return;
        Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerReceivePlayerInputOld(3));
        Instance.inputResult = 3;
    }

    /// <summary>
    /// Opens a conversation the client itself decided on, and tells the server when it starts and
    /// ends (a conversation the server starts comes through ClientStartConversation instead).
    /// </summary>
    public void StartConversationWithClientTrigger(string conversationId, bool onlyIfNotDuplicate = true, bool advanceWithAnyInput = false)
    {
        if (PlayerHud.Instance == null)
            return;

        Action onClose = null;
        if (IsConnected)
        {
            LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerReportConversationStart(conversationId, Time.fixedTime, EntHand.GetServerGameTime()));
            onClose = () =>
            {
                if (IsConnected)
                    LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerReportConversationEnd(conversationId, Time.fixedTime, EntHand.GetServerGameTime()));
            };
        }

        if (onlyIfNotDuplicate)
            PlayerHud.Instance.OpenConversationIfNotDuplicate(conversationId, onClose, advanceWithAnyInput);
        else
            PlayerHud.Instance.OpenConversation(conversationId, onClose, advanceWithAnyInput);
    }

    [Message(MessageSemantic.Normal)]
    public void ClientStartConversation(string conversationId, bool advanceWithAnyInput)
    {
        if (PlayerHud.Instance != null)
            PlayerHud.Instance.OpenConversation(conversationId, null, advanceWithAnyInput);
    }

    #region Secure trade

    /// <summary>
    /// Another player asks to trade: /trade and /trade_reject answer the last request, and flying
    /// into the zone that opens on the asking player accepts it.
    /// </summary>
    [Message(MessageSemantic.Normal)]
    public void ClientRequestSecureTrade(string otherName, int otherShortId)
    {
        LastTradeInfo = new TradeInfo { ShortId = otherShortId };

        if (ChatPanel.Instance != null)
            ChatPanel.Instance.AddText(TextMachine.FormatSafeUI("trade_request_in_chat", otherName), Magic.COLOR_POSITIVE);

        NetworkUnitRecord other = EntHand.GetUnitRecord(otherShortId);
        if (other != null && other.entity != null)
            TradeTrigger.Spawn(other.entity.transform.position, otherShortId, SBConfig.Instance.tradeConfig.timeout);
    }

    [Message(MessageSemantic.Normal)]
    public void ClientOpenSecureTrade(string otherName, int otherShortId, SecureTrade.OfferComplete offer)
    {
        if (PlayerHud.Instance == null)
            return;

        UGUISecureTrade opened = null;
        opened = PlayerHud.Instance.OpenSecureTrade(otherShortId, otherName, offer, () =>
        {
            if (m_secureTrade == opened)
                m_secureTrade = null;
        });
        m_secureTrade = opened;
    }

    [Message(MessageSemantic.Normal)]
    public void ClientSecureTradeUpdate(int initiatorShortId, int targetShortId, int version, SecureTrade.OfferComplete offer)
    {
        if (m_secureTrade != null)
            m_secureTrade.TradeUpdate(initiatorShortId, targetShortId, version, offer);
    }

    [Message(MessageSemantic.Normal)]
    public void ClientSecureTradeResult(int initiatorShortId, int targetShortId, bool accepted)
    {
        if (m_secureTrade != null)
            m_secureTrade.TradeResult(initiatorShortId, targetShortId, accepted);
    }

    #endregion

    #region Player data updates

    [Message(MessageSemantic.FromServerReliable)]
    public void ClientUpdateHighestLevels(Dictionary<string, int> highestLevels)
    {
        PlayerRecord r = GetLocalPlayerRecord();
        if (r != null && r.playerData != null)
            r.playerData.highestLevels = highestLevels;
    }

    [Message(MessageSemantic.FromServerReliable)]
    public void ClientUpdatePlayerDataSlots(int numHangarSlots, int numAdditionalStorageSlots, int numAdditionalInventorySlots, int numSkillLoadoutSlots, MessageInfo info)
    {
        PlayerRecord r = GetLocalPlayerRecord();
        if (r == null || r.playerData == null)
            return;

        PlayerData pd = r.playerData;
        pd.numHangarSlots = numHangarSlots;
        pd.numAdditionalStorageSlots = numAdditionalStorageSlots;
        pd.numAdditionalInventorySlots = numAdditionalInventorySlots;
        pd.numSkillLoadoutSlots = numSkillLoadoutSlots;
        Messenger.Broadcast("update_slots");
    }

    [Message(MessageSemantic.FromServerReliable)]
    public void ClientUpdatePlayerDataUnlocks(List<string> unlocks, MessageInfo info)
    {
        PlayerRecord r = GetLocalPlayerRecord();
        if (r != null && r.playerData != null)
            r.playerData.unlocks = unlocks;
    }

    [Message(MessageSemantic.FromServerReliable)]
    public void ClientUpdatePlayerPortrait(Portrait portrait)
    {
        PlayerRecord r = GetLocalPlayerRecord();
        if (r == null || r.playerData == null || r.playerData.pilot == null)
            return;

        r.playerData.pilot.portrait = portrait;
        m_cachedPilotPortrait = portrait;
    }

    #endregion
}

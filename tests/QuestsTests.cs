using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

// Quests and conversations: a player takes the harbour master's quest, shoots down what it asks
// and hands it in for its reward; a conversation the server starts plays on the client.
public class QuestsTests
{
    /// <summary>Through the server's handlers, as a client calls them, and its step: the giver
    /// offers its quest, a hand-in before the goals are met is refused, the kills the server sees
    /// count, and the hand-in gives the reward.</summary>
    [Fact]
    public void AQuestGoesFromAcceptToRewardThroughTheServer()
    {
        using (var world = new ChatTests.World())
        {
            var server = world.Server;
            FrameLoop.Frame();
            var pid = new Copper.PeerId(5);
            server.PlayerDir.RegisterPlayer(pid);
            var playerData = new PlayerData { accountId = GeneralID.FromBase64("AgwWZKO20TZqKMrdIdd8GA"), playerCharacterId = "player" };
            playerData.storageInv = new Inventory.StandardInventory(playerData.accountId, "storage", 10, Inventory.InventoryOwner.Storage);
            var player = server.PlayerDir.GetPlayerRecord(pid);
            player.playerData = playerData;
            player.accountId = playerData.accountId;
            var info = new Copper.MessageInfo(pid);
            using var analytics = new AnalyticsTests.Recorder(server);

            server.ServerEnterQuestGiver("harbor_master", info);
            string questId = Assert.Single(QuestManager.Instance.GetGiverQuests("harbor_master"));
            server.ServerAcceptQuestAtGiver("harbor_master", questId, info);
            var progress = playerData.currentQuests[questId].goalProgress;

            server.ServerCheckQuestAtGiver("harbor_master", questId, info);
            Assert.Contains(questId, playerData.currentQuests.Keys);

            // three scout drones that the player hit are destroyed on the server's step
            var drones = Enumerable.Range(0, 3).Select(i => server.EntHand.CreateEntity("scout_drone", new Vector3(i, -200, 0), 0f, 0f,
                server.LocalPeer.Id, Team.aiTeam, EntityHandler.NO_UNIT_REF, null).GetComponent<UnitScript>()).ToList();
            foreach (var drone in drones)
            {
                // the enemies' AI is not there yet: a dummy controller holds them still
                drone.setController(drone.gameObject.AddComponent<DummyUnitController>());
                drone.takeDamage(100f, EffectType.None, 0f, null, false, DamageSource.Bullet, playerData.accountId, "plane");
                server.flagUnitForKilling(drone, new KillInfo(KillReason.DestroyedFromDamage));
            }
            for (var until = DateTime.UtcNow.AddSeconds(10); progress[0] < 3 && DateTime.UtcNow < until;)
                FrameLoop.Frame();
            Assert.Equal(3f, progress[0]);

            server.ServerCheckQuestAtGiver("harbor_master", questId, info);
            Assert.Empty(playerData.currentQuests);
            Assert.True(playerData.prevQuests["drone_patrol"].successful);
            Assert.Contains("unlock_biplane_crimson", playerData.unlocks);

            // the analytics: the quest from its start, its rewards and the listening server's perf
            var events = analytics.WaitFor("quests", "quests", "quests", "instant_loot", "server_perf");
            Assert.Equal(new[] { "Acquired", "GoalCompleted", "Completed" }, events["quests"].Select(e => (string)e["type"]));
            Assert.Equal("harbor_master", (string)events["quests"].First()["quest_source"]);
            Assert.Equal("unlock_biplane_crimson", (string)events["instant_loot"].Single(e => (string)e["type"] == "Unlock")["loot_id"]);
        }
    }

    /// <summary>The client's side of a conversation the server starts (ClientStartConversation):
    /// the conversation of the config opens, shows its text lines one after the other as the
    /// player continues, and closes after the last.</summary>
    [Fact]
    public void AConversationTheServerStartsPlaysOnTheClient()
    {
        ConfigLoadingTests.LoadShippedConfig();
        TextMachine.Init();
        var init = SceneBuilder.BuildFirstScene();
        var client = new GameObject("client").AddComponent<GameClient>();
        GameClient.Instance = client;
        var events = new GameObject("events").AddComponent<EventSystem>();
        var hud = UnityEngine.Object.Instantiate(init.UICameraPrefab);
        LoginMenuTests.Pump(() => PlayerHud.Instance);
        try
        {
            client.ClientStartConversation("harbor_master_briefing", false);
            var conversation = UnityEngine.Object.FindObjectOfType<ConversationUI>();
            Func<string, ConversationUI> shows = line => conversation.GetComponentsInChildren<TMPro.TMP_Text>(true)
                .Any(text => text.text == TextMachine.GetConversationText(line)) ? conversation : null;
            // the player reads each line a moment before it continues
            Action continueAfterAMoment = () =>
            {
                var until = DateTime.UtcNow.AddSeconds(1);
                LoginMenuTests.Pump(() => DateTime.UtcNow > until ? conversation : null);
                conversation.Continue();
            };
            LoginMenuTests.Pump(() => shows("harbor_master_briefing_1"));
            continueAfterAMoment();
            LoginMenuTests.Pump(() => shows("harbor_master_briefing_2"));
            continueAfterAMoment();
            LoginMenuTests.Pump(() => conversation ? null : hud);
        }
        finally
        {
            UnityEngine.Object.Destroy(hud);
            UnityEngine.Object.Destroy(events.gameObject);
            UnityEngine.Object.Destroy(client.gameObject);
            GameClient.Instance = null;
            FrameLoop.Frame();
        }
    }
}

using System.IO;
using System.Linq;
using Copper;
using UnityEngine;
using Xunit;

// The audit log: once an audit of a player starts, the server writes the player's inventory
// actions, the client's reports of them and of the buffs it applied, to the audit's file.
public class AuditTests
{
    [Fact]
    public void AnAuditedPlayersActionsAndItsClientsReportsAreWrittenToTheAuditFile()
    {
        ConfigLoadingTests.LoadShippedConfig();
        var server = new GameObject("GameServer").AddComponent<GameServer>();
        server.PlayerDir = new PlayerDir(true, server);
        var account = new GeneralID(2, (ulong)System.Environment.TickCount64);
        var peer = new PeerId(5);
        var item = new InventoryItem(InventoryId.Create("repair_kit-1"), GameBase.GetItem("repair_kit"));
        var pos = new Inventory.InventoryPosition(Inventory.InventoryLocation.Cargo, 2);
        System.Func<ALInvAction> add = () => new ALInvAction { InvAction = ALInvAction.InvActionEnum.Add, InvACharID = "plane-1", ItemA = item, InvPosA = pos };
        try
        {
            server.CreateAuditLog(account, "start", "support", "staff-1");
            server.PlayerDir.RegisterPlayer(peer);
            var player = server.PlayerDir.GetPlayerRecord(peer);
            player.accountId = account;

            int id = server.PushInvAuditAction(player, add());
            server.ServerAuditInvAction(id, 3.5f, 4f, add(), new MessageInfo(peer));
            server.ServerAuditBuffAction(id + 1, 3.75f, 4.25f, new MessageInfo(peer));
            // (the player left: nobody to tell)
            server.PlayerDir.AllPlayerRecords.Remove(peer);
            server.CreateAuditLog(account, "stop", "support", "staff-1");
            int after = server.PushInvAuditAction(player, add());

            string file = Path.Combine(Application.persistentDataPath, "auditing",
                "audit_support_" + account.ToBase64().Replace('/', '_').Replace('+', '-') + ".csv");
            var lines = File.ReadAllLines(file).Select(line => line.Substring(line.IndexOf(',') + 1)).ToArray();
            Assert.Equal("unixTime,side,id,clientTime,clientChosenServerTime,action", File.ReadLines(file).First());
            Assert.Equal(new[]
            {
                "start," + (id - 1) + ",0,0,staff-1",
                "server," + id + ",0,0," + add(),
                "client," + id + ",3.5,4," + add(),
                "client," + (id + 1) + ",3.75,4.25,buffs applied",
                "stop," + id + ",0,0,staff-1",
            }, lines.Skip(1));
            Assert.Equal(id + 1, after);
        }
        finally
        {
            Object.Destroy(server.gameObject);
            FrameLoop.Frame();
        }
    }

    /// <summary>While a player is audited, the server flies a mirror of its plane by its inputs, shown
    /// to nobody, and writes how far the plane's track (where its client reports it) and the mirror's
    /// part, and the player's maneuvers; the mirror goes with the audit.</summary>
    [Fact]
    public void AnAuditedPlayersPlaneIsComparedWithItsMirrorInTheAudit()
    {
        using (var accounts = new AlleraServer.AccountService(0, "test-key"))
        using (var harness = new InProcessServer(null, accounts))
        {
            var server = harness.Game;
            FrameLoop.Frame();
            var record = harness.SpawnBiplane();
            var plane = (PlayerScript)record.entity;
            // the plane as its client reports it (its default variant as null)
            harness.Send(record, GeneratedDispatcher.Pack_UpdateUnitsBatch(new System.Collections.Generic.List<EntityUpdateStruct> {
                new EntityUpdateStruct { shortId = (uint)plane.shortId, fields = plane.GetFullFields() } }, 0f));
            string tag = "mirror" + System.Environment.TickCount64;
            server.CreateAuditLog(record.accountId, "start", tag, "staff-1");
            // full throttle: the mirror flies, while the plane stays where its client (none here) left it
            server.ServerReceivePlayerInput(new ALInputAction(0, 0f, 1f, UnitScript.States.Default, 0, false, false, 1, 0, SteerType.Absolute), 0f, 0f, new MessageInfo(record.peerId));
            var maneuver = new ALManeuver("flat180".GetReliableHash(), EquipmentSlot.Armor, 0);
            harness.Send(record, GeneratedDispatcher.Pack_ServerUnitManeuver(plane.shortId, "flat180".GetReliableHash(), EquipmentSlot.Armor, 0, 0f, 0f));
            string file = Path.Combine(Application.persistentDataPath, "auditing",
                "audit_" + tag + "_" + record.accountId.ToBase64().Replace('/', '_').Replace('+', '-') + ".csv");
            var until = System.DateTime.UtcNow.AddSeconds(30);
            while (!File.Exists(file) || !File.ReadAllText(file).Contains(",compare,"))
            {
                Assert.True(System.DateTime.UtcNow < until);
                FrameLoop.Frame();
                System.Threading.Thread.Sleep(10);
            }
            var units = new System.Collections.Generic.List<PlayerScript>();
            server.EntHand.GetKnownActiveEntities(units);
            var mirror = units.Single(unit => unit.IsMirror);
            Assert.Equal(server.LocalPeer.Id, mirror.descriptor.isVisibleOnlyToViewpoint);
            string compare = File.ReadLines(file).Single(line => line.Contains(",compare,"));
            Assert.Matches(@" max=[1-9]", compare);
            Assert.Contains(File.ReadLines(file), line => line.Contains(",server,") && line.EndsWith("," + maneuver));

            server.CreateAuditLog(record.accountId, "stop", tag, "staff-1");
            until = System.DateTime.UtcNow.AddSeconds(5);
            while (mirror.gameObject.activeSelf)
            {
                Assert.True(System.DateTime.UtcNow < until);
                FrameLoop.Frame();
                System.Threading.Thread.Sleep(10);
            }
        }
    }

    /// <summary>The server has a player's client capture its screen, as a screenshot and as a GIF of
    /// what it recorded: each lands in an upload slot of the player's, its type that of its bytes.</summary>
    [Fact]
    public void TheServersScreenshotAndGifRequestsEachUploadAFileOfItsType()
    {
        using (var world = new ChatTests.World())
        using (var client = StartTests.Game.Start("Start.dll", "-connecttolocal", "-connecttolocalport", world.Port, "-steamuser", "61", "Cam",
            "ALLERA_URL=" + world.Accounts.Url, "ALLERA_SECRET=test-key"))
        using (var http = new System.Net.Http.HttpClient())
        {
            PlayerRecord player = null;
            world.Pump(client, () => (player = world.Server.PlayerDir.AllPlayerRecords.Values.FirstOrDefault(p => p.GetPlayerNameOrDefault(null) == "Cam")) != null
                && client.Log.Contains("Starting gif recording"));
            var magic = new System.Collections.Generic.Dictionary<string, string> { { "image/jpeg", "\xFF\xD8" }, { "image/gif", "GIF89a" } };
            foreach (var type in new[] { ScreenCaptureHelper.TYPE_SCREENSHOT, ScreenCaptureHelper.TYPE_GIF })
            {
                int uploaded = world.Accounts.Answered.ToArray().Count(call => call.EndsWith("/finish 200"));
                world.Server.RequestScreenCapture(player.accountId, "capture", "support", null, ScreenCaptureHelper.GetMimeOfType(type), type);
                string id = null;
                world.Pump(client, () => (id = world.Accounts.Answered.ToArray().Where(call => call.EndsWith("/finish 200")).Skip(uploaded)
                    .Select(call => call.Split('/')[1]).FirstOrDefault()) != null);
                var upload = http.GetAsync(world.Accounts.Url + "/uploads/" + id).Result;
                string mime = upload.Content.Headers.ContentType.MediaType;
                byte[] bytes = upload.Content.ReadAsByteArrayAsync().Result;
                Assert.Equal(ScreenCaptureHelper.GetMimeOfType(type), mime);
                Assert.StartsWith(magic[mime], System.Text.Encoding.Latin1.GetString(bytes));
            }
        }
    }
}

/*
 * Runs Copper peers against each other over local sockets. Pair starts a server and a client, each
 * with a TestDispatcher, and pumps both until they are connected. Each test then sends messages or
 * RPCs and pumps again until the handler or event it waits on has fired, and PumpUntil fails the
 * test after ten seconds. Further tests cover time sync through the generated dispatcher, port
 * selection, failed and closed connections, unreadable messages, sending keys, the scaled encoding
 * and GeneralID. Every peer is shut down in a finally block or in Dispose so the shared port range
 * is free for the next test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Copper;
using Inventory;
using Lidgren.Network;
using UnityEngine;
using Xunit;

public class CopperTests
{
    // The peers here carry handlers of the test's own, so they use this dispatcher, written as the
    // generator writes its cases: one RPC and the RPC reply (52428) by hand, the rest through the
    // reflection fallback that the generated Dispatch falls back on. TimeSync's messages go through
    // GeneratedDispatcher itself.
    class TestDispatcher : CopperDispatcher
    {
        /// <summary>
        /// Message id of the hand-written ServerAdd RPC; Pack_ServerAdd writes it and Dispatch
        /// switches on it.
        /// </summary>
        public const ushort ServerAddId = 40100;

        /// <summary>
        /// Set by AddObject when an AddingServer is registered. The ServerAdd case calls it
        /// directly, so that handler must be added before a ServerAdd arrives.
        /// </summary>
        AddingServer m_addingServer;

        /// <summary>
        /// Registers a serializer for every non-primitive type the test messages carry, so the
        /// reflection fallback can write and read all of Receiver's arguments.
        /// </summary>
        public TestDispatcher()
        {
            AddSerializer(new IntListCopperSerializer());
            AddSerializer(new GeneralIDSerializer());
            AddSerializer(new GunFireSpecSerializer());
            AddSerializer(new GunFireSpecListSerializer());
            AddSerializer(new InstantEffectRequestSerializer());
            AddSerializer(new FriendDataSerializer());
            AddSerializer(new RegisteredHostSerializer());
            AddSerializer(new StandardInventorySerializer());
            AddSerializer(new GeneratedDispatcher.ListEntitySpawnStructCopperSerializer());
            AddSerializer(new GeneratedDispatcher.ListEntityKillStructCopperSerializer());
            AddSerializer(new GeneratedDispatcher.ListEntityUpdateStructCopperSerializer());
            AddSerializer(new GeneratedDispatcher.ListInstantLootCopperSerializer());
            AddSerializer(new GeneratedDispatcher.ListQuestRewardDataCopperSerializer());
            AddSerializer(new GeneratedDispatcher.ListStoreCurrencyPackageCopperSerializer());
        }

        void AddSerializer<T>(ICopperSerializer<T> serializer)
        {
            // ObjectSerializer wraps the typed serializer so the generic dispatcher can look it up
            // by runtime type.
            m_genericDispatcher.AddSerializer(new ObjectSerializer<T>(serializer), typeof(T));
        }

        public override void AddObject(object inst)
        {
            // Besides remembering the AddingServer, every message method of the object is
            // registered with the generic dispatcher, which is the only route to handlers of other
            // types.
            if (inst is AddingServer) m_addingServer = (AddingServer)inst;
            foreach (var meth in GenericDispatcher.GetInstanceMessageMethods(inst.GetType()))
                m_genericDispatcher.AddMethod(inst, meth);
        }

        public override void SetRejectAllState(object inst, bool rejectall)
        {
        }

        public static PackedMessage Pack_ServerAdd(int a, int b)
        {
            // The buffer holds 10 bytes: the 2-byte id and two 4-byte ints. The RPC id is appended
            // by RegisterOutgoingRPC when the client sends, so the wire order is id, a, b, RPC id,
            // which is the order Dispatch reads.
            NetBuffer buffer = s_pool.Get(10);
            buffer.Write(ServerAddId);
            buffer.Write(a);
            buffer.Write(b);
            return new PackedMessage { MsgId = ServerAddId, Name = "ServerAdd", Buffer = buffer };
        }

        public override string Dispatch(NetBuffer buf, MessageInfo info)
        {
            // Every message begins with its 16-bit id, read once here; each case reads the rest.
            ushort msgid = buf.ReadUInt16();
            switch (msgid)
            {
                case ServerAddId:
                {
                    int a = buf.ReadInt32();
                    int b = buf.ReadInt32();
                    ushort rpcid = buf.ReadUInt16();
                    // The pooled result keeps the RPC id and sender so the reply can be routed
                    // back. It is tracked under the sender and RPC id pair for CompleteRPCResult
                    // to find, and faults if still open after DefaultRpcTimeout seconds.
                    var result = RPCResultPool<int>.Get(rpcid, this, info.SenderId, "RpcReplyServerAdd");
                    result.TimeoutAfter = (float)NetTime.Now + DefaultRpcTimeout;
                    m_processingRpcs.Add(new RPCIdPair(info.SenderId, rpcid), result);
                    m_addingServer.ServerAdd(result, a, b, info);
                    return "ServerAdd";
                }
                // The reply layout mirrors CompleteRPCResult: the RPC id, a bool saying whether a
                // value follows, then the int value or the fault text.
                case 52428:
                {
                    ushort rpcid = buf.ReadUInt16();
                    RPCFuture problem;
                    // A reply for an id no longer waited on is ignored.
                    if (!m_outgoingRpcs.TryGetValue(rpcid, out problem)) return "unknown_future";
                    // Removed before delivery, so a repeated reply with the same id finds nothing.
                    m_outgoingRpcs.Remove(rpcid);
                    var future = (RPCFuture<int>)problem;
                    bool hasValue = buf.ReadBoolean();
                    try
                    {
                        if (hasValue) future.GiveResult(buf.ReadInt32());
                        else future.GiveFault(buf.ReadString());
                    }
                    finally
                    {
                        // The future goes back to its pool even if a result handler throws.
                        RPCFuturePool<int>.Put(future);
                    }
                    return future.Name;
                }
                default:
                    // Any other id goes to the reflection dispatcher; a message it does not know
                    // is reported as unknown_msg.
                    return m_genericDispatcher.Dispatch(msgid, buf, info) ?? "unknown_msg";
            }
        }

        public override RPCFuture RegisterOutgoingRPC(PackedMessage message)
        {
            // Appends the next RPC id after the arguments and tracks an int future under it, so
            // every outgoing RPC here is read back as returning int.
            var rpcId = GetNextRpcId();
            message.Buffer.Write(rpcId);
            var future = RPCFuturePool<int>.Get("RpcReplyServerAdd", message.MsgId);
            m_outgoingRpcs.Add(rpcId, future);
            return future;
        }

        public override void CompleteRPCResult(RPCIdPair id)
        {
            RPCResult problem;
            if (!m_processingRpcs.TryGetValue(id, out problem))
                throw new ArgumentException("Not tracking " + id);
            m_processingRpcs.Remove(id);
            var result = (RPCResult<int>)problem;
            // Sized for the 2-byte reply id, the 2-byte RPC id, the bool and an int.
            var buf = s_pool.Get(4 + 1 + 4);
            buf.Write((ushort)52428);
            buf.Write(result.ReplyId);
            // true when there is no fault, in which case the int follows; otherwise the fault text
            // follows.
            buf.Write(result.m_fault == null);
            if (result.m_fault == null) buf.Write(result.m_value);
            else buf.Write(result.m_fault);
            // The reply is sent only if the caller is still connected, and the result goes back to
            // its pool either way.
            if (LocalPeer.IsConnectedTo(result.PeerId))
                LocalPeer.SendToPeer(result.PeerId, new DeliveryChannel(Reliability.ReliableOrdered), new PackedMessage { Name = result.Name, Buffer = buf });
            RPCResultPool<int>.Put(result);
        }
    }

    enum Tone { Calm, Angry }

    /// <summary>
    /// Handler object for the message tests. cargo keeps every argument of the last
    /// ClientReceiveCargo, and counts records each ServerCount in arrival order. ServerSpectate and
    /// GunFire have empty bodies and are only looked up by name in the sending-key test.
    /// </summary>
    class Receiver
    {
        public object[] cargo;
        public readonly List<int> counts = new List<int>();

        /// <summary>
        /// One parameter of each kind the generic path carries, from primitives, an enum and a byte
        /// array up to lists of generated structs. The last parameter is the MessageInfo filled in
        /// on arrival rather than sent.
        /// </summary>
        [Message(MessageSemantic.Reliable)]
        public void ClientReceiveCargo(string text, int count, float scale, bool flag, Tone tone, byte[] blob, PeerId about,
            NetBuffer options, List<int> pickups, GeneralID account, GunFireSpec spec, List<GunFireSpec> volley,
            InstantEffectRequest fx, FriendData friends, RegisteredHost host, StandardInventory inventory, List<EntitySpawnStruct> spawns,
            List<EntityKillStruct> kills, List<EntityUpdateStruct> updates, List<InstantLoot> loot, List<QuestRewardData> rewards,
            List<StoreCurrencyPackage> packages, MessageInfo info)
        {
            // Stored as one array in parameter order, so the test can wait for it to become
            // non-null and then index each value.
            cargo = new object[] { text, count, scale, flag, tone, blob, about, options, pickups, account, spec, volley, fx, friends, host,
                inventory, spawns, kills, updates, loot, rewards, packages, info };
        }

        [Message]
        public void ServerCount(int count, MessageInfo info)
        {
            counts.Add(count);
        }

        [Message]
        public void ServerSpectate(bool on, MessageInfo info)
        {
        }

        [Message]
        public void GunFire(GunFireSpec spec, MessageInfo info)
        {
        }
    }

    class AddingServer
    {
        /// <summary>
        /// Holds the result of a call left unanswered, so the test can try to answer it after it
        /// has timed out.
        /// </summary>
        public RPCResult<int> open;

        [MessageRPC(typeof(int))]
        public void ServerAdd(RPCResult<int> result, int a, int b, MessageInfo info)
        {
            // An a of 0 leaves the call open; any other a answers at once, so 2 and 40 give 42.
            if (a == 0) open = result;
            else result.Succeed(a + b);
        }
    }

    static CopperConfig Config()
    {
        // Ports 47811 to 47830 and a one-second connection timeout; tests that need other values
        // change the returned instance.
        return new CopperConfig { Name = "CopperTests", PortMin = 47811, PortMax = 47830, InitialConnectionTimeoutInSec = 1f };
    }

    /// <summary>
    /// Calls Update on each peer every 2 ms until done holds, failing the test after ten seconds so
    /// a lost message cannot hang it.
    /// </summary>
    static void PumpUntil(Func<bool> done, params Peer[] peers)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed.TotalSeconds < 10, "timed out waiting on the peers");
            foreach (var peer in peers) peer.Update();
            Thread.Sleep(2);
        }
    }

    /// <summary>
    /// Pumps the given peers for a fixed time, for waits with no condition to check.
    /// </summary>
    static void Pump(double seconds, params Peer[] peers)
    {
        var clock = Stopwatch.StartNew();
        PumpUntil(() => clock.Elapsed.TotalSeconds >= seconds, peers);
    }

    /// <summary>
    /// A host entry on the loopback interface at the given port, which is what the client is
    /// started with to find the server.
    /// </summary>
    static RegisteredHost HostAt(int port)
    {
        var host = new RegisteredHost { hostName = "localhost", version = "1", Id = PeerId.FromString("1") };
        host.endpoints.Add("127.0.0.1:" + port);
        return host;
    }

    // A server and a client, connected, each with a TestDispatcher holding the given handlers.
    sealed class Pair : IDisposable
    {
        public readonly Peer server;
        public readonly Peer client;
        public readonly List<PeerId> serverConnected = new List<PeerId>();

        public Pair(CopperConfig config, params object[] handlers)
        {
            // The dispatcher and the connect handler are set right after start, before the client
            // exists, so the first connection is seen.
            server = Peer.StartServer(config);
            server.Dispatcher = new TestDispatcher();
            server.OnConnected += serverConnected.Add;
            client = Peer.StartClient(config, HostAt(server.Port));
            client.Dispatcher = new TestDispatcher();
            // Each handler goes to both dispatchers, so a message is handled on whichever side
            // receives it.
            foreach (var handler in handlers)
            {
                server.Dispatcher.AddObject(handler);
                client.Dispatcher.AddObject(handler);
            }
            // Waits for both sides: the client reports connected and the server's handler has run
            // exactly once.
            PumpUntil(() => client.IsConnected && serverConnected.Count == 1, server, client);
        }

        public void Dispose()
        {
            // Shuts down the client first, then the server.
            client.Shutdown("done");
            server.Shutdown("done");
        }
    }

    [Fact]
    public void MessagePackedOnTheClientReachesTheHandlerOnTheServerWithItsArgumentsIntact()
    {
        var receiver = new Receiver();
        // Items and effects travel as their ids and are looked up in the config on arrival.
        var previous = SBConfig.Instance;
        SBConfig.Instance = new SBConfig();
        try
        {
            using (var pair = new Pair(Config(), receiver))
            {
                Assert.Equal(pair.client.Id, pair.serverConnected[0]);
                Assert.Equal(pair.server.Id, pair.client.ServerId);

                // A raw NetBuffer argument of one bit for the bool and 32 bits for the int, so it
                // must arrive with LengthBits 33.
                var options = NetBufferCopperSerializer.Pool.Get(8);
                options.Write(true);
                options.Write(-77);
                // Every field is set to a distinct non-default value so any field lost on the wire
                // fails Equal; the list adds a default spec to cover zeros.
                var spec = new GunFireSpec { ownerId = 12, time = 3.5f, isPlayer = true, playerAuthority = new PeerId(99), ownerPos = new Vector2(1.25f, -8f),
                    ownerRotation = 90f, mountIndex = 2, mountId = 0xABCDEF01, mountRotation = -45f, jitterSeed = 127, targetShortId = 31, multiple = 3, idCounter = 400 };
                var fx = new InstantEffectRequest { shortID = 5, fxID = -2, offset = new Vector3(1f, 2f, 3f), scale = 0.5f, serverTime = 17.25f };
                var friends = new FriendData();
                // A fresh user id with a relation and a mute, plus a blocked entry, fills every
                // part of FriendData.
                var friendId = new GeneralIDGenerator().MakeID(GeneralIDType.User);
                friends.relations[friendId] = FriendType.Soulmate;
                friends.relations[GeneralID.FromBase64("CFFFFFFFFFFFFFFFFFFFFF")] = FriendType.Blocked;
                friends.muted.Add(friendId);
                var host = HostAt(1234);
                host.tags.Add("nexus");

                // The items are added to the fresh SBConfig's item table first, because the
                // inventory's items are looked up there by id on arrival.
                var items = SBConfig.Instance.GetAllItems();
                items["repair_kit"] = new ItemConfig { id = "repair_kit", slot = EquipmentSlot.Health, uses = 1 };
                items["gun_pea"] = new ItemConfig { id = "gun_pea", slot = EquipmentSlot.MainGun };
                // Items are placed in cargo slot 2, the main gun, the alternative main gun and the
                // permanent slot, with an accumulated count, so each kind of position crosses the
                // wire.
                var inventory = new StandardInventory(new GeneralID(7, 9), "plane-1", 4, InventoryOwner.Plane);
                inventory.Add(new InventoryItem(InventoryId.Create("item-a"), items["repair_kit"], 2) { soulboundInstance = true }, new InventoryPosition(InventoryLocation.Cargo, 2));
                inventory.Add(new InventoryItem(InventoryId.Create("item-b"), items["gun_pea"]), new InventoryPosition(EquipmentSlot.MainGun));
                inventory.Add(new InventoryItem(InventoryId.Create("item-c"), items["gun_pea"]), new InventoryPosition(EquipmentSlot.MainGun, true));
                inventory.Add(new InventoryItem(InventoryId.Create("item-d"), items["repair_kit"]), new InventoryPosition(InventoryLocation.Permanent, 0));
                inventory._accumulatedItems["gun_pea"] = 3;

                var glow = new StatefulEffectConfig { name = "glow", CachedID = 12 };
                // The effect states below refer to glow, which is found again through its CachedID
                // of 12.
                SBConfig.Instance.statefulEffects = new Dictionary<short, StatefulEffectConfig> { { glow.CachedID, glow } };
                // Every field but the alpha alone, each a whole number of its scale.
                var fields = FieldUpdate.Get();
                fields.ApplyPosition(new Vector2(1.5f, -2.25f)); fields.ApplyVelocity(new Vector2(0.5f, -3f)); fields.ApplyRotation(90.5f);
                fields.ApplyHealth(0.75f); fields.ApplyEnergy(0.25f); fields.ApplyAmmo(17); fields.ApplyAim(-45.25f);
                fields.ApplyState(UnitScript.States.Himmelman_1); fields.ApplyColor(new Color(0.5f, 0.25f, 0.75f, 1f)); fields.ApplyName("Ace");
                fields.ApplyFlags(0x2A); fields.ApplyGuns(new byte[] { 1, 2, 3 }); fields.ApplyScale(1.5f); fields.ApplyVariant("crimson");
                fields.ApplyEffectState1(new StatefulEffectInstance { config = glow, Source = StatefulEffectInstance.SourceType.Ai });
                fields.ApplyEffectState2(new StatefulEffectInstance { config = glow });
                fields.ApplyDecoration(new Decoration { color1 = new Color32(176, 32, 32, 255), livery = "stripes", normalTrailId = 3, superTrailId = 4 });
                fields.ApplyGunRange(300.5f); fields.ApplyBulletSpeed(12.25f);
                // A second update carrying only an alpha, used by the spawn; it must arrive with
                // just the alpha bit in its mask.
                var faded = FieldUpdate.Get();
                faded.ApplyColor(new Color(1f, 1f, 1f, 0.5f));
                var spawn = new EntitySpawnStruct { spawnTime = 4.5f, prefabId = 301, shortId = 77, templateHash = -1234, familyRootTemplateHash = 4321,
                    parentShortId = 76, teamIndex = 2, playerAuthority = pair.client.Id, artReplacement = 5, fields = faded };
                var kill = new EntityKillStruct(7.5f, 77, new KillInfo(KillReason.DestroyedFromDamage, new Vector2(120.5f, -33f), BulletHitResult.Shield, 45f));
                var update = new EntityUpdateStruct { shortId = 77, timeOverride = 6.25f, fields = fields };
                var loot = new List<InstantLoot> { new InstantLoot { planeXp = 50, pilotXp = 20, unlocks = new[] { "biplane" }, quests = new[] { "drone_patrol", "escort" },
                    currency_id = "gold", currency_amount = 25, popupSetpiece = "chest", conversation = "thanks", buff = "haste" } };
                var rewards = new List<QuestRewardData> { new QuestRewardData { type = QuestRewardType.Item, id = "gun_pea", data = 1, slot = EquipmentSlot.MainGun,
                    probWeight = 0.25f, probCategory = "rare" } };
                // The payment is not sent: the client asked for the packages of its own payment.
                var packages = new List<StoreCurrencyPackage> { new StoreCurrencyPackage { id = "gold_100", currency_val = 100, currency_id = "gold", money = 0.99f,
                    extra_text = "+10%" } };

                // Sent on channel 2 with reliable ordered delivery. PackGeneric writes the
                // arguments in parameter order and leaves out the trailing MessageInfo.
                pair.client.SendToServer(new DeliveryChannel(Reliability.ReliableOrdered, 2), pair.client.Dispatcher.PackGeneric("ClientReceiveCargo",
                    "héllo", -5, 2.75f, true, Tone.Angry, new byte[] { 0, 1, 255 }, pair.client.Id, options, new List<int> { 3, -1, 7 }, friendId,
                    spec, new List<GunFireSpec> { spec, default(GunFireSpec) }, fx, friends, host, inventory, new List<EntitySpawnStruct> { spawn },
                    new List<EntityKillStruct> { kill }, new List<EntityUpdateStruct> { update }, loot, rewards, packages));
                PumpUntil(() => receiver.cargo != null, pair.server, pair.client);

                var got = receiver.cargo;
                Assert.Equal("héllo", got[0]);
                Assert.Equal(-5, got[1]);
                Assert.Equal(2.75f, got[2]);
                Assert.Equal(true, got[3]);
                Assert.Equal(Tone.Angry, got[4]);
                Assert.Equal(new byte[] { 0, 1, 255 }, (byte[])got[5]);
                Assert.Equal(pair.client.Id, got[6]);
                var gotOptions = (NetBuffer)got[7];
                // The buffer arrives at the 33 bits it was packed with, and the two values read
                // back in the order written.
                Assert.Equal(33, gotOptions.LengthBits);
                Assert.True(gotOptions.ReadBoolean());
                Assert.Equal(-77, gotOptions.ReadInt32());
                Assert.Equal(new List<int> { 3, -1, 7 }, got[8]);
                Assert.Equal(friendId, got[9]);
                Assert.Equal(spec, got[10]);
                Assert.Equal(new List<GunFireSpec> { spec, default(GunFireSpec) }, got[11]);
                Assert.Equal(fx, got[12]);
                Assert.Equal(friends.relations, ((FriendData)got[13]).relations);
                Assert.Equal(friends.muted, ((FriendData)got[13]).muted);
                var gotHost = (RegisteredHost)got[14];
                // RegisteredHost is compared through its text form.
                Assert.Equal(host.ToString(), gotHost.ToString());

                // The inventory's Equals compares items by id and leaves out the alternatives and the owner.
                var gotInventory = (StandardInventory)got[15];
                Assert.Equal(inventory, gotInventory);
                Assert.Equal(inventory.EquippedAlternative, gotInventory.EquippedAlternative);
                Assert.Equal(new object[] { new GeneralID(7, 9), "plane-1", InventoryOwner.Plane, 2, true },
                    new object[] { gotInventory.AccountId, gotInventory.CharacterId, gotInventory.Owner, gotInventory.Cargo[2].uses, gotInventory.Cargo[2].soulboundInstance });

                // A FieldUpdate has no Equals; once its fields are compared, the struct around it compares as a whole.
                Func<FieldUpdate, object[]> fieldsOf = f => new object[] { f.fieldMask, f.fieldPosition, f.fieldVelocity, f.fieldRotation, f.fieldHealth, f.fieldEnergy,
                    f.fieldAmmo, f.fieldAim, f.fieldState, f.fieldColor, f.fieldName, f.fieldFlags, f.fieldGuns, f.fieldEffectState1.config, f.fieldEffectState1.Source,
                    f.fieldEffectState2.config, f.fieldEffectState2.Source, f.fieldScale, f.fieldDecoration, f.fieldGunRange, f.fieldBulletSpeed, f.fieldVariant };
                var gotSpawn = Assert.Single((List<EntitySpawnStruct>)got[16]);
                Assert.Equal(new object[] { FieldUpdate.FIELDMASK_ALPHA, 0.5f }, new object[] { gotSpawn.fields.fieldMask, gotSpawn.fields.fieldColor.a });
                spawn.fields = gotSpawn.fields;
                Assert.Equal(spawn, gotSpawn);
                var gotKill = Assert.Single((List<EntityKillStruct>)got[17]);
                Assert.Equal(new object[] { 7.5f, 77, KillReason.DestroyedFromDamage, BulletHitResult.Shield },
                    new object[] { gotKill.time, gotKill.shortId, gotKill.killInfo.killReason, gotKill.killInfo.bulletHitResult });
                // The kill's position and rotation go as 16 and 8 bits of their range, so they come back to within a step.
                Assert.InRange(gotKill.killInfo.pos.x, 120.5f - 0.07f, 120.5f + 0.07f);
                Assert.InRange(gotKill.killInfo.pos.y, -33f - 0.07f, -33f + 0.07f);
                Assert.InRange(gotKill.killInfo.rotation, 45f - 1.5f, 45f + 1.5f);
                var gotUpdate = Assert.Single((List<EntityUpdateStruct>)got[18]);
                Assert.Equal(fieldsOf(fields), fieldsOf(gotUpdate.fields));
                update.fields = gotUpdate.fields;
                Assert.Equal(update, gotUpdate);
                // These lists are compared member by member, strictly, rather than through Equals.
                Assert.Equivalent(loot, got[19], true);
                Assert.Equivalent(rewards, got[20], true);
                Assert.Equivalent(packages, got[21], true);

                Assert.Equal(pair.client.Id, ((MessageInfo)got[22]).SenderId);
                // The server counts received messages by name, and exactly one cargo message
                // arrived.
                Assert.Equal(1, pair.server.Stats.GetRecvHistory()["ClientReceiveCargo"].GetCountSince(0));
            }
        }
        finally
        {
            SBConfig.Instance = previous;
        }
    }

    [Fact]
    public void RpcIsAnsweredAndOneLeftOpenTimesOutAsAFault()
    {
        var adder = new AddingServer();
        using (var pair = new Pair(Config(), adder))
        {
            // Dispatch reads this timeout when a request arrives, so 0.3 s applies to both calls
            // below.
            pair.server.Dispatcher.DefaultRpcTimeout = 0.3f;
            // 2 + 40 is answered at once; the second call has a of 0, so AddingServer keeps it
            // open.
            var answered = (RPCFuture<int>)pair.client.RPCToServer(new DeliveryChannel(Reliability.ReliableOrdered), TestDispatcher.Pack_ServerAdd(2, 40));
            var left = (RPCFuture<int>)pair.client.RPCToServer(new DeliveryChannel(Reliability.ReliableOrdered), TestDispatcher.Pack_ServerAdd(0, 1));
            var results = new List<string>();
            answered.OnResult += f => results.Add(f.IsFaulted ? "fault " + f.Fault : "result " + f.Result);
            left.OnResult += f => results.Add(f.IsFaulted ? "fault " + f.Fault : "result " + f.Result);

            // The answered call completes first with 42, while the open result is held in
            // adder.open.
            PumpUntil(() => results.Count == 1, pair.server, pair.client);
            Assert.Equal("result 42", results[0]);
            Assert.NotNull(adder.open);

            // About 0.3 s later the open result times out, and the client's future is faulted with
            // Timeout.
            PumpUntil(() => results.Count == 2, pair.server, pair.client);
            Assert.Equal("fault Timeout", results[1]);
            // The timed-out result is done with: answering it late throws.
            Assert.Throws<ArgumentException>(() => adder.open.Succeed(1));
        }
    }

    [Fact]
    public void RateLimiterDropsABurstPastTheBucketOfItsSender()
    {
        var receiver = new Receiver();
        using (var pair = new Pair(Config(), receiver))
        {
            var dispatcher = pair.server.Dispatcher;
            // A bucket of 5 that refills at 0.01 per second gains well under one message during
            // the test, so the burst alone decides how many get through.
            dispatcher.IsRateLimitingEnabled = true;
            dispatcher.RateLimitBurst = 5f;
            dispatcher.RateLimitPerSecond = 0.01f;
            var limited = new List<PeerId>();
            dispatcher.OnMessageRateLimited += (obj, key, name, info) => limited.Add(info.SenderId);

            for (int i = 0; i < 8; i++)
            {
                pair.client.SendToServer(new DeliveryChannel(Reliability.ReliableOrdered), pair.client.Dispatcher.PackGeneric("ServerCount", i));
            }
            PumpUntil(() => receiver.counts.Count + limited.Count == 8, pair.server, pair.client);

            // The first five of the eight are handled in order; the other three raise
            // OnMessageRateLimited with the client as sender.
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, receiver.counts);
            Assert.Equal(3, limited.Count);
            Assert.All(limited, id => Assert.Equal(pair.client.Id, id));

            // A reconnecting peer starts with a fresh bucket.
            dispatcher.CleanupOnDisconnect(pair.client.Id);
            // The ninth message, 8, gets through on that fresh bucket and brings counts to 6.
            pair.client.SendToServer(new DeliveryChannel(Reliability.ReliableOrdered), pair.client.Dispatcher.PackGeneric("ServerCount", 8));
            PumpUntil(() => receiver.counts.Count == 6, pair.server, pair.client);
        }
    }

    [Fact]
    public void TimeSyncGivesEachPeerTheOthersClock()
    {
        var config = Config();
        var server = Peer.StartServer(config);
        server.Dispatcher = new GeneratedDispatcher();
        // The client's clock starts later, so the two game times differ by about this much.
        Thread.Sleep(300);
        var client = Peer.StartClient(config, HostAt(server.Port));
        client.Dispatcher = new GeneratedDispatcher();
        try
        {
            // Waits until each side has heard the other's time.
            PumpUntil(() => client.TimeSync.HasPeerTime(client.ServerId) && server.TimeSync.HasPeerTime(client.Id), server, client);

            // The server started 300 ms before the client, so its game time is more than 0.25 s
            // ahead.
            Assert.True(server.TimeSync.GameTime - client.TimeSync.GameTime > 0.25f);
            // ServerTime is the client's estimate of the server's clock, within 50 ms, and the
            // ping stays between 0 and 0.5 s.
            Assert.InRange(client.TimeSync.ServerTime() - server.TimeSync.GameTime, -0.05, 0.05);
            Assert.InRange(client.TimeSync.ServerPing(), 0.0, 0.5);
            // LocalTime maps the client's game time onto the server's clock to within the same 50
            // ms.
            Assert.InRange(server.TimeSync.LocalTime(client.Id, client.TimeSync.GameTime) - server.TimeSync.GameTime, -0.05, 0.05);
        }
        finally
        {
            client.Shutdown("done");
            server.Shutdown("done");
        }
    }

    [Fact]
    public void ServerTakesTheNextFreePortOfItsRangeAndThrowsWhenNoneIsLeft()
    {
        var config = Config();
        // The range has two ports: the first server takes 47850, the second 47851, and a third
        // finds none free and throws SocketException.
        config.PortMin = 47850;
        config.PortMax = 47851;
        var first = Peer.StartServer(config);
        var second = Peer.StartServer(config);
        try
        {
            Assert.Equal(47850, first.Port);
            Assert.Equal(47851, second.Port);
            Assert.Throws<SocketException>(() => Peer.StartServer(config));
        }
        finally
        {
            first.Shutdown("done");
            second.Shutdown("done");
        }
    }

    [Fact]
    public void ClientThatFindsNoServerReportsConnectionFailed()
    {
        var config = Config();
        config.InitialConnectionTimeoutInSec = 0.5f;
        // Nothing listens on port 47870, which lies outside every range used here. After the 0.5 s
        // timeout OnConnectionFailed fires once and OnConnected never fires.
        var client = Peer.StartClient(config, HostAt(47870));
        client.Dispatcher = new TestDispatcher();
        int failures = 0, connects = 0;
        client.OnConnectionFailed += () => failures++;
        client.OnConnected += id => connects++;
        try
        {
            PumpUntil(() => failures == 1, client);
            Assert.Equal(0, connects);
            Assert.False(client.IsConnected);
        }
        finally
        {
            client.Shutdown("done");
        }
    }

    [Fact]
    public void DisconnectReachesBothPeersWithItsReason()
    {
        using (var pair = new Pair(Config()))
        {
            var serverSaw = new List<string>();
            var clientSaw = new List<string>();
            pair.server.OnDisconnected += (id, reason) => serverSaw.Add(id + " " + reason);
            pair.client.OnDisconnected += (id, reason) => clientSaw.Add(id + " " + reason);

            // The client closes its link to the server with a reason. Both OnDisconnected handlers
            // receive the reason, each with the other peer's id.
            pair.client.Disconnect(pair.client.ServerId, "switching servers");
            PumpUntil(() => serverSaw.Count == 1 && clientSaw.Count == 1, pair.server, pair.client);

            Assert.Equal(pair.client.Id + " switching servers", serverSaw[0]);
            Assert.Equal(pair.server.Id + " switching servers", clientSaw[0]);
            Assert.False(pair.client.IsConnected);
            Assert.Empty(pair.server.GetConnectedPeers());
        }
    }

    [Fact]
    public void MessageThatCannotBeReadRaisesOnRecvMsgErrorAndTheNextOneStillArrives()
    {
        var receiver = new Receiver();
        using (var pair = new Pair(Config(), receiver))
        {
            var errors = new List<int>();
            pair.server.OnRecvMsgError += (bytes, sender, e) => errors.Add(bytes);
            // The packed buffer holds the 16-bit id and the 32-bit count. Cutting it to 24 bits
            // leaves only 8 bits of the count, so reading fails and OnRecvMsgError reports 3
            // bytes.
            var cut = pair.client.Dispatcher.PackGeneric("ServerCount", 1);
            cut.Buffer.LengthBits = 24;
            pair.client.SendToServer(new DeliveryChannel(Reliability.ReliableOrdered), cut);
            // The following message on the same channel still arrives, so counts holds only 2.
            pair.client.SendToServer(new DeliveryChannel(Reliability.ReliableOrdered), pair.client.Dispatcher.PackGeneric("ServerCount", 2));

            PumpUntil(() => receiver.counts.Count == 1, pair.server, pair.client);
            Assert.Equal(new[] { 3 }, errors);
            Assert.Equal(new[] { 2 }, receiver.counts);
        }
    }

    [Fact]
    public void SendingKeyOfAMessageMethodIsTheOneTheGeneratedDispatcherGaveIt()
    {
        // A bare GenericDispatcher derives each method's sending key by itself; the asserted keys
        // are the ones the generated dispatcher uses for these names.
        var dispatcher = new GenericDispatcher();
        dispatcher.AddObject(new Receiver());
        Assert.Equal(17500, dispatcher.GetSendingKey("ServerSpectate"));
        Assert.Equal(62326, dispatcher.GetSendingKey("GunFire"));
    }

    [Fact]
    public void GunStateWrittenByEncodingWriterReadsBackToWithinItsScale()
    {
        var stream = new MemoryStream();
        var writer = new EncodingWriter(stream);
        // WriteScaled stores the value as a whole number of 1/scale steps. Reading with the same
        // scale (1 << 6 is 64, 1 << 5 is 32) returns 1.3 to within 1/64 and -170.2 to within 1/32.
        writer.WriteVLI(3);
        writer.WriteScaled(1.3f, 64f);
        writer.WriteScaled(-170.2f, 32f);
        writer.WriteVLI(-1);
        // Flush pushes the buffered bytes into the stream before ToArray reads it.
        writer.Flush();

        var reader = new EncodingReader(new MemoryStream(stream.ToArray()));
        Assert.Equal(3, reader.ReadVLI());
        Assert.InRange(reader.ReadScaled(1 << 6), 1.3f - 1f / 64, 1.3f + 1f / 64);
        Assert.InRange(reader.ReadScaled(1 << 5), -170.2f - 1f / 32, -170.2f + 1f / 32);
        // A negative value survives the variable-length form, and a read past the last byte throws
        // EndOfStreamException.
        Assert.Equal(-1, reader.ReadVLI());
        Assert.Throws<EndOfStreamException>(() => reader.ReadVLI());
    }

    [Fact]
    public void GeneralIdsAreDistinctTypedAndSurviveTheirTextForm()
    {
        var generator = new GeneralIDGenerator();
        var ids = new HashSet<GeneralID>();
        for (int i = 0; i < 100; i++)
        {
            // Each id carries its type in its first byte and has 22 characters of base64 text.
            // ToString gives text that FromBase64 parses back to an equal id.
            var id = generator.MakeID(GeneralIDType.CharacterItem);
            Assert.True(id.IsValid);
            Assert.Equal((byte)GeneralIDType.CharacterItem, id.ToBytes()[0]);
            Assert.Equal(22, id.ToBase64().Length);
            Assert.Equal(id, GeneralID.FromBase64(id.ToString()));
            ids.Add(id);
        }
        // All 100 ids from one generator are distinct.
        Assert.Equal(100, ids.Count);
        // A null string parses to None, which is not valid, while a four-character string throws
        // FormatException.
        Assert.Equal(GeneralID.None, GeneralID.FromBase64(null));
        Assert.False(GeneralID.None.IsValid);
        Assert.Throws<FormatException>(() => GeneralID.FromBase64("AAAA"));
    }
}

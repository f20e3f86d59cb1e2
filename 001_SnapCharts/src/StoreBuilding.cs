/*
 * On dock, opens the HUD store for this building's storeId and tells the server over the reliable
 * channel that the player entered that store. It returns a task that finishes when the HUD calls
 * back. storeId starts as "store_general" and can be replaced from entity options;
 * CreateEntOptions writes them and ApplyEntOptions reads them back as a single string.
 */
using System.Collections.Generic;
using Copper;
using Lidgren.Network;

internal class StoreBuilding : Building
{
    UTask<string> task;
    string storeId = "store_general";

    protected override void Init(EntityParams initParams)
    {
        base.Init(initParams);
        task = null;
    }

    protected override UTask<string> OnDock()
    {
        // A dock attempt while the previous store task is still pending gets null rather than a
        // new task. Init clears task, so a reinitialized entity starts fresh.
        if (task != null && !task.IsCompleted)
        {
            return null;
        }
        task = new UTask<string>();
        PlayerHud.Instance.OpenStore(storeId, () =>
        {
            task.CompleteResult(null);
        });
        GameClient.Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerEnterStore(storeId));
        return task;
    }
    protected override void OnDockComplete(UnitScript dockedUnit)
    {
        Undock(dockedUnit);
    }

    public override bool HasTag(string tag)
    {
        return base.HasTag(tag) || tag == "store";
    }

    public override void GetTags(List<string> tags)
    {
        base.GetTags(tags);
        tags.Add("store");
    }

    public override string Title
    {
        get { return TextMachine.GetBuildingTitle("store"); }
    }

    public override void ApplyEntOptions()
    {
        if (_entOptions == null)
        {
            VeldeNia.Common.Jot.Error("Null entOptions in StoreBuilding");
            return;
        }
        // The buffer is rewound before reading, so the read works even after earlier reads or
        // writes. Its first field must be the string that CreateEntOptions writes.
        _entOptions.Position = 0;
        storeId = _entOptions.ReadString();
    }

    public static NetBuffer CreateEntOptions(string storeId)
    {
        var result = NetBufferCopperSerializer.Pool.Get(storeId.GetCopperSerializedSize());
        result.Write(storeId);
        return result;
    }
}

/*
 * Opens the storage panel on the player HUD when a unit docks, and undocks the unit once docking
 * completes. The building also answers to the "storage" tag and title. Awake builds a
 * client-to-server inventory transport and a storage state machine around it, and Init later
 * initializes that machine. Awake must therefore run before Init.
 */
using System.Collections.Generic;

internal class StorageBuilding : Building
{
    protected override void Init(EntityParams initParams)
    {
        base.Init(initParams);

        m_storageStateMachine.Init();
    }

    protected override UTask<string> OnDock()
    {
        // While the state machine reports it is showing, the in-progress task is returned instead
        // of opening a second panel.
        if (m_storageStateMachine.IsShowing)
        {
            return DOCK_IN_PROGRESS;
        }
        var storeTask = new UTask<string>();

        PlayerHud.Instance.OpenStorage(() =>
        {
            // The dock task resolves with null only when the HUD invokes this callback.
            storeTask.CompleteResult(null);
        });

        return storeTask;
    }
    protected override void OnDockComplete(UnitScript dockedUnit)
    {
        Undock(dockedUnit);
    }

    private StorageStateMachine m_storageStateMachine;
    private Inventory.ClientToServerTransport transport;
    protected override void Awake()
    {
        transport = new Inventory.ClientToServerTransport();
        m_storageStateMachine = new StorageStateMachine(transport);

        base.Awake();
    }

    public override bool HasTag(string tag)
    {
        return base.HasTag(tag) || tag == "storage";
    }

    public override void GetTags(List<string> tags)
    {
        base.GetTags(tags);
        tags.Add("storage");
    }

    public override string Title
    {
        get { return TextMachine.GetBuildingTitle("storage"); }
    }
}

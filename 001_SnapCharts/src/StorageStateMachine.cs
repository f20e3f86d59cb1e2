using Inventory;

/// <summary>
/// The state of a storage building's screen on this client: None while it is closed. The
/// building asks IsShowing so that docking again does not open a second screen.
/// </summary>
public class StorageStateMachine : SimpleStateMachine<StorageStateEnum>
{
    private readonly ClientToServerTransport transport;

    public StorageStateMachine(ClientToServerTransport transport) : base(StorageStateEnum.None, new StorageStateEnumComparer())
    {
        this.transport = transport;
    }

    public bool IsShowing
    {
        get { return CurrentState != StorageStateEnum.None; }
    }

    /// <summary>
    /// Starts closed, as a building newly spawned from the pool must.
    /// </summary>
    public void Init()
    {
        ChangeState(StorageStateEnum.None);
    }
}

/// <summary>
/// Sent as a byte, so new roles go at the end.
/// </summary>
public enum ServerRole {
	Nexus,
	World,
	Dungeon,
	Tutorial,
	None,
	Fort,
	QuickPlay
}

/// <summary>
/// Ordered by escalating chaos.
/// </summary>
public enum ServerState {
	Uninitialized,
	Running,
	AnnouncingShutdown,
	ShuttingDown,
	Down,
}

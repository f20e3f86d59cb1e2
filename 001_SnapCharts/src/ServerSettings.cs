public enum ServerRole {
	Nexus,
	World,
	Dungeon,
	Tutorial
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

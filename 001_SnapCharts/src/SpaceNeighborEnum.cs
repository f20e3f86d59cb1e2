/// <summary>
/// Current refers to a single space, while Entrances and Exits select lists of portals.
/// </summary>
public enum SpaceNeighborEnum {
	/// <summary>
	/// The space you are currently in.
	/// </summary>
	Current,
	/// <summary>
	/// A list of portals that take you to the current space.
	/// </summary>
	Entrances,
	/// <summary>
	/// A list of portals that take you from the current space.
	/// </summary>
	Exits,
}

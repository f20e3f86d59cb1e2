using Allera;

/// <summary>
/// shortId is the unit's compact id. A null senderTime means no sender timestamp was sent.
/// </summary>
public struct UnitUpdate {
	public int shortId;
	public float? senderTime;
	/// <summary>
	/// A list of all the UnitField states that are to be communicated.
	/// The existence of the list guarantees that at least one of its elements has an updated value.
	/// </summary>
	public FieldUpdate fields;
}

/// <summary>
/// Four outcomes numbered 0 to 3; the default zero value is Success.
/// </summary>
public enum LoginOutcome {
	Success,
	NeedsRegistration,
	NeedsReset,
	Cancel
}

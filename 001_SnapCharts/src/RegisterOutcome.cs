/// <summary>
/// Three outcomes numbered 0 to 2; the default zero value is Success.
/// </summary>
public enum RegisterOutcome {
	Success,
	NeedsLogin,
	Cancel
}

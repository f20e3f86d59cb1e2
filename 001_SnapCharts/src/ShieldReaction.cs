public enum ShieldReaction {
	/// <summary>
	/// Skipped stays first so that a zero or unset value means no reaction.
	/// </summary>
	Skipped,// 'default' value
	PerformWithCancel,
	Perform,
}

/// <summary>
/// Three stat display settings: auto, always or never shown.
/// </summary>
public enum ShowStatsEnum {
	auto, always, never,
}

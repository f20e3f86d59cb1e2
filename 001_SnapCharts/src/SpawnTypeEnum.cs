public enum SpawnTypeEnum {
	none,
	/// <summary>
	/// standard load-points, or non-loadpoints
	/// </summary>
	basic,
	/// <summary>
	/// finalBoss is kept last, after the basic spawn values.
	/// </summary>
	finalBoss,
}

/// <summary>
/// Chooses relative or absolute steering; Relative is the zero default.
/// </summary>
public enum SteerType {
	Relative,
	Absolute,
}

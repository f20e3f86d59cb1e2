/// <summary>
/// Unlock condition kinds and how a variable change is applied.
/// </summary>
public enum UnlockConditionType
{
	Always,
	ClassLevelGreater
}
public enum VariableChangeCode
{
	Set,
	Add,
	Subtract
}

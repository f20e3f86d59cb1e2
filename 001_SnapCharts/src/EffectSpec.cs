/*
 * Holds one effect's type with its time, amount and damage values, all read-only.
 */
using Copper;

public class EffectSpec
{
	public readonly EffectType effect;
	public readonly float effectTime;
	public readonly float effectAmount;
	public readonly float effectDamage;
}

/*
 * Builds a name string for every pairing of effect and element role, plus one secondary name per
 * effect, in a static constructor. Later lookups then return these stored strings. The two public
 * comparers hash enum keys straight from their integer values.
 */
using System;
using System.Collections.Generic;
using Copper;

public class ElementUtils
{
	private struct EffectRole
	{

		public readonly EffectType Effect;
		public readonly ElementRole Role;

		public EffectRole(EffectType newEffect, ElementRole newRole)
		{
			this.Effect = newEffect;
			this.Role = newRole;
		}

		public override string ToString()
		{
			return Effect.ToString() + Role.ToString();
		}
	}

	private class EffectRoleComparer : System.Collections.Generic.IEqualityComparer<EffectRole>
	{
		public bool Equals(EffectRole a, EffectRole b)
		{
			return (a.Effect == b.Effect && a.Role == b.Role);
		}

		public int GetHashCode(EffectRole a)
		{
			// Packs the effect into the upper 16 bits and the role into the lower bits, so effect
			// 2 with role 3 hashes to 131075.
			return (int)((int)a.Effect << 16)
				| (int)a.Role;
		}
	}
	

	static Dictionary<EffectRole, string> s_cachedStatNames;
	static Dictionary<EffectType, string> s_cachedSecondaryEffects;

	static ElementUtils()
	{
		s_cachedStatNames = new Dictionary<EffectRole, string>(new EffectRoleComparer());
		s_cachedSecondaryEffects = new Dictionary<EffectType, string>(new EffectTypeComparer());
		foreach (EffectType effect in Enum.GetValues(typeof(EffectType)))
		{
			foreach (ElementRole role in Enum.GetValues(typeof(ElementRole)))
			{
				EffectRole effectRole = new EffectRole(effect, role);
				// The key text is the effect name followed directly by the role name, with no
				// separator.
				s_cachedStatNames[effectRole] = effectRole.ToString();	
			}
		}
		foreach(EffectType effect in Enum.GetValues(typeof(EffectType)))
		{
			// Stores the effect's name with "Secondary" appended.
			s_cachedSecondaryEffects[effect] = effect + "Secondary";
		}
	}

	public static string GetElementalStatName(EffectType effect, ElementRole role)
	{
		// Only declared enum members were cached, so any other value makes the indexer throw
		// KeyNotFoundException.
		return s_cachedStatNames[new EffectRole(effect, role)];
	}

	public static string GetSecondaryName(EffectType effect)
	{
		return s_cachedSecondaryEffects[effect];
	}
}
public class EffectTypeVisualComparer : IEqualityComparer<EffectTypeVisual>
{
	public bool Equals(EffectTypeVisual a, EffectTypeVisual b) { return a == b; }
	public int GetHashCode(EffectTypeVisual obj) { return (int)obj; }
}


public class EffectTypeComparer : IEqualityComparer<EffectType>
{
	public bool Equals(EffectType a, EffectType b) { return a == b; }
	public int GetHashCode(EffectType obj) { return (int)obj; }
}

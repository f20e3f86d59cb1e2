/*
 * Describes one gun's firing, bullet, visual and auto-aim values as read-only fields filled from
 * config. It also keeps a static table of bullet configs that InitConfigs loads from the "bullets"
 * config. Each gun finds its bullet in that shared table by its bulletPrefab name, so InitConfigs
 * must run before bulletConfig is read. getDPS turns burst, rate of fire and cooldown into a
 * damage-per-second estimate, and IsRoughlySimilarTo compares a subset of fields with tolerance.
 */
using System;
using System.Linq;
using DarkConfig;
using VeldeNia.Common;
using UnityEngine;

	[Serializable]
	public class GunTypeConfig : NetIdentifiedConfig
	{
		public enum GuaranteedHitMode
		{
			None,
			PerShot,
			Lock
		}

		public string name;

		// Gun
		public readonly float rof;
		public readonly float lifetime;
		public readonly float speed;
		public readonly float spread;
		public readonly float damage;
		public readonly float range;
		public readonly int burst;
		public readonly float cooldown;
		public readonly bool doesReloadNonemptyClips;
		public readonly EffectType effect;
		public readonly float effectAmount;
		public readonly float effectTime;
		public readonly float effectDamage;
		public readonly string effectId;

		public readonly float turn;
		public readonly float multiSpread;
		public readonly Vector2 multiOffset;
		public readonly float multiLifetime;
		public readonly float multiSpeed;
		public readonly int multi = 1;
		public readonly bool isPiercing;
		public readonly bool isRicocheting;
		public readonly bool isIgnoringWalls;
		public readonly bool showHitFX = true;

		public readonly string optionCode;
		public readonly string optionDisplay;

		// Effects
		public readonly string bulletPrefab;
		public readonly string localBulletPrefab;
		public readonly float bulletSize;
		public readonly string bulletPalette;
		public readonly string bulletHue;
		public readonly string statefulEffectOnHeld;
		public readonly bool statefulEffectHiddenDuringOutOfAmmo;
		public readonly string gunSound;

		// Autos
		public readonly GuaranteedHitMode guaranteedHitMode;

		public readonly float guaranteedHitMinRange;
		public readonly float guaranteedHitMaxRange;
		public readonly float guaranteedHitArc;

		public readonly float guaranteedHitArcA;
		public readonly float guaranteedHitArcB;

		public readonly bool hideInUI;
		
		public GunTypeConfig() {}

		public GunTypeConfig(int burst, float rof, float cooldown)
		{
			this.burst = burst;
			this.rof = rof;
			this.cooldown = cooldown;
		}

		public static GunTypeConfig basicGun;

		public override string humanReadableID
		{
			get
			{
				return name;
			}
			set
			{
				name = value;
			}
		}

		public static BulletConfig GetBulletConfigByName(string configName, string templateName)
		{
			// Runs a linear search by name on every call and returns the first match; with no
			// match it logs a warning naming the gun and returns null.
			foreach(BulletConfig config in s_bulletConfigs)
			{
				if (config.name == configName)
				{
					return config;
				}
			}

			VeldeNia.Common.Jot.Warn("Can't find bullet prefab '" + configName + "' for " + templateName);
			return null;
		}

		public override string ToString()
		{
			return string.Format("GunTypeConfig({0}, speed: {1}, damage: {2}, burst: {3})",
				this.name,
				this.speed,
				this.damage,
				this.burst);
		}

		public static void InitConfigs()
		{
			Config.Apply("bullets", ref s_bulletConfigs);
			if (GlobalConfig.doesRender)
			{
				// Sprites are cached only when the game renders.
				for (int i = 0; i < s_bulletConfigs.Length; i++)
				{
					s_bulletConfigs[i].CacheSprite();
				}
			}
		}

		static BulletConfig[] s_bulletConfigs;

		public BulletConfig bulletConfig
		{
			get
			{
				return GetBulletConfigByName(this.bulletPrefab, this.name);
			}
		}

		public int multiBullets
		{
			get
			{
				int multicount = this.multi;
				// A multi of zero or less counts as a single bullet.
				return multicount < 1 ? 1 : multicount;
			}
		}

		public float getDPS()
		{
			// Example: burst 6, multi 2, rof 10 and cooldown 1 give iBurst = ceil(6/2) = 3, then 2
			// × 3 / (2/10 + 1) = 5 shots per second. The rof term counts the gaps between volleys,
			// with a minimum of one.
			int iBurst = Mathf.CeilToInt(1f * this.burst / this.multi);
			float shotsPerSecond = 1f * this.multi * iBurst / (
				Mathf.Max(1, iBurst - 1) / this.rof + this.cooldown);
			float dmg = this.damage;
			// Effect damage is added to each shot only when an effect is set (non-zero) and its
			// damage is positive.
			if ((int)this.effect != 0 && this.effectDamage > 0)
			{
				dmg += this.effectDamage;
			}
			return shotsPerSecond * dmg;
		}

		public bool IsRoughlySimilarTo(GunTypeConfig other)
		{
			// Spread, burst, cooldown, range and all visual fields are ignored; effect and multi
			// must match exactly, while the float fields need only match approximately.
			return effect == other.effect
				&& VeldeNia.Common.MathPlus.Approximately(effectDamage, other.effectDamage)
				&& VeldeNia.Common.MathPlus.Approximately(damage, other.damage)
				&& VeldeNia.Common.MathPlus.Approximately(lifetime, other.lifetime)
				&& VeldeNia.Common.MathPlus.Approximately(speed, other.speed)
				&& multi == other.multi
				&& VeldeNia.Common.MathPlus.Approximately(rof, other.rof)
				;
		}
	}

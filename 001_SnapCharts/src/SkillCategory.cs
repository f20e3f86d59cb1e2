/*
 * Enumerates skill categories, trigger events, cloud types and maneuvering types; in each enum the
 * first value is the zero default.
 */
using UnityEngine;

public enum SkillCategory {
	Armor, Engine, Strike, Triple, Laser, Machinegun, Shotgun, Sniper, Sword, Wasp, Quad,
	Paladin, Shieldmaiden, Olfaithful, Medic, Daggerknight, Assault, Hog, Bandit, Merlin, Engineer, Siegetank, Raptor, Duster,
	Other
}

public enum SkillTriggerType {
	OnKill, OnHit, OnSuperspeedStart, OnSuperspeedEnd, OnManeuverStart, OnManeuverEnd, OnSecondary, OnCloudAffectsAlly, OnCloudAffectsEnemy
}

public enum SkillCloudType {
	Default, Heal
}

public enum SkillManeuveringType {
	Default, Siege
}

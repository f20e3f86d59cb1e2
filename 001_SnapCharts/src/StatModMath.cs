using UnityEngine;


/// <summary>
/// The process by which a unit computes max enhanced speed. 
/// </summary>
public enum StatModMath {

	/// <summary>
	/// The default method of combining modifiers and multiplying the sum by the base.
	/// </summary>
	Multiply = 0,

	/// <summary>
	/// Provides full flexibility by combining modifiers and skill tree passives together and modifying that final total.
	/// This process includes modifications to maneuver rate and super speed rate (after multiplication).
	/// The magnitude of modification for super speed rate will be multiplied according to the value defined by MaxEnhancedSpeed.RATIO.
	/// </summary>
	Add = 1,

	/// <summary>
	/// The sum of multipliers is applied on top of previousproduct of the base value and the sum of add-modifiers.
	/// </summary>
	PostAdd = 2
}

using UnityEngine;

/// <summary>
/// Adds nothing; all behaviour comes from the base controller.
/// </summary>
public class AI : ProximityAwareUnitController 
{	
}

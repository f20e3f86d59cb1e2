/*
 * Acts as a controller with no behaviour of its own: a caller sets its inputs as public fields,
 * the IUnitController getters read them back, and its label is always "mirror".
 * MasksFromSlotActions turns any controller's slot states into the bit mask and fire flags in the
 * form this stub stores them.
 */
using UnityEngine;

public class AuditUnitStubController : IUnitController
{
	public float rudder;
	public float throttle;
	public bool teleport;
	public bool chill;

	public uint fireActions;

	public float gunRotation;
	public ushort slotActions;
	public uint inputIdx;

	public int currentManeuverTargetShortId;

	public SteerType activeSteerType;

	public void Clear()
	{
		// Only fire actions are cleared, so steering, flags and slot bits keep their values.
		this.fireActions = 0;
	}

	public void Init( EntityParams initFlags )
	{}

	public void InitWithUnitConfig( EntityParams initFlags, UnitConfig unitConfig )
	{}

	public void LocalUpdate( float elapsed )
	{}

	public bool isDirectMoving()
	{
		return false;
	}
	
	public Vector3 directTargetPos
	{
		get { return Vector3.zero; }
	}
	
	public float directTargetRotation
	{
		get { return 0f; }
	}
	
	public float directTargetAngularSpeed
	{
		get { return 0f; }
	}

	public float getRudder()
	{
		return this.rudder;
	}

	public float getThrottle()
	{
		return this.throttle;
	}
	
	public uint getFireActions()
	{
		return this.fireActions;
	}

	public bool getActionReturnHome()
	{
		return false;
	}

	public bool getActionTeleport()
	{
		return this.teleport;
	}
	
	public bool getActionChill()
	{
		return this.chill;
	}

	public float getGunRotation()
	{
		return this.gunRotation;
	}

	public int getManeuverTargetShortId()
	{
		return this.currentManeuverTargetShortId;
	}

	public uint getInputIdx()
	{
		return this.inputIdx;
	}

	public bool IsSlotActioned(EquipmentSlot actionSlot)
	{
		// Bit n of slotActions stands for the slot whose enum value is n: with slotActions 5 (bits
		// 0 and 2), a slot of value 2 reads as actioned.
		return (this.slotActions & (1 << (int) actionSlot)) > 0;
	}

	public uint getFireActions(EquipmentSlot slot) { return 0; }

	public string getLabelText() { return "mirror"; }
	public void SendUnitMessage( string message, float radiusLimit ) {}

	public void OnDeath() {}
	public void OnDeactivation() {}
	public void OnTakeDamage() {}

	public static void MasksFromSlotActions( IUnitController source, out ushort actions, out uint fires )
	{
		actions = 0;
		// The source's base fire actions start the result, and each actioned visible slot ORs in
		// its own fire actions and sets its bit in actions.
		fires = source.getFireActions();

		for (int i = 0; i < InventoryDisplay.VISIBLE_SLOT_COUNT; i++)
		{
			EquipmentSlot slot = InventoryDisplay.GetSlotFromIndex(i).Value;
			if (source.IsSlotActioned( slot ))
			{
				actions |= (ushort) (1 << (int) slot);
				fires |= source.getFireActions(slot);
			}
		}
	}

	public void Tune( InputTuning inputTuning ) {}

	/// <summary>
	/// Relative steering reads the engine slot bit; other steering types count throttle above 0.1 as
	/// moving forward.
	/// </summary>
	public bool WantsToGoForward()
	{
		if (this.activeSteerType == SteerType.Relative)
		{
			return IsSlotActioned( EquipmentSlot.Engine );
		}
		else
		{
			return ((IUnitController) this).getThrottle() > 0.1f;
		}
	}
}

/*
 * Defines three audit-log action records that implement IAuditAction: inventory changes, maneuvers
 * and per-tick unit input. Each gives value equality and a hash built from fields that Equals also
 * compares, so separately built actions with the same content compare equal. ALManeuver and
 * ALInputAction carry nested Copper serializers that write their fields to a Lidgren NetBuffer in
 * a fixed order and read them back in that same order, with GetSize reporting the byte count.
 * ALInputAction is built from an IUnitController or from raw values, can take check data through
 * AddCheckData, and is replayed into an AuditUnitStubController through PushInputTo.
 */
using UnityEngine;
using Copper;

/// <summary>
/// A subset of ALInvAction - sent from client to server
/// </summary>
public class ALInvAction : System.IEquatable<ALInvAction>, IAuditAction {

	/// <summary>
	/// Backed by a byte, so every kind fits in one byte when stored or sent.
	/// </summary>
	public enum InvActionEnum : byte 
	{ 
		Add, 
		Remove, 
		Swap, 
		Consume,
		Accumulate
	}
	
	public InvActionEnum InvAction;
	public InventoryItem ItemA;
	public Inventory.InventoryPosition InvPosA;
	public string InvACharID;
	public InventoryItem ItemB;
	public Inventory.InventoryPosition InvPosB;
	public string InvBCharID;
	
	/// <summary>
	/// Returned through ClientTime but left out of Equals and GetHashCode, so two actions that
	/// differ only in time compare equal.
	/// </summary>
	public float clientTime;

	/// <summary>
	/// Solely to inform consume action
	/// </summary>
	public bool deleteAfterUse;

	public ALInvAction() { }

	public bool Equals(IAuditAction other) {
		return Equals(other as ALInvAction);
	}

	public bool Equals(ALInvAction other) {
		// The casts pick the overloaded operator ==, which tests for null by reference before
		// calling Equals, so these checks do not recurse. When only one side is null the result is
		// false.
		if(other == (ALInvAction) null || this == (ALInvAction) null) {
			return other == (ALInvAction) null && this == (ALInvAction) null;
		}
		// Compares the action kind, both items, both positions, both character IDs and the delete
		// flag.
		return InvAction == other.InvAction
			&& ItemA == other.ItemA 
			&& InvPosA == other.InvPosA 
			&& ItemB == other.ItemB 
			&& InvPosB == other.InvPosB 
			&& InvACharID == other.InvACharID 
			&& InvBCharID == other.InvBCharID 
			&& deleteAfterUse == other.deleteAfterUse;
	}

	public override bool Equals(object obj) {
		return Equals(obj as ALInvAction);
	}
	
	/// <summary>
	/// Hashing calls GetHashCode on ItemA, ItemB and both character IDs when they are set; a null
	/// one contributes zero. ToString likewise accepts null items.
	/// </summary>
	public override int GetHashCode() {
		int hash = 23;
		// Mixing in the runtime type keeps actions of different classes apart even when their
		// field hashes match. Each step multiplies by 31 and adds, so hash is
		// ((23*31+type)*31+action)... and so on.
		hash = hash * 31 + GetType().GetHashCode();
		hash = hash * 31 + InvAction.GetHashCode();
		hash = hash * 31 + (ItemA != null ? ItemA.GetHashCode() : 0);
		hash = hash * 31 + InvPosA.GetHashCode();
		hash = hash * 31 + (ItemB != null ? ItemB.GetHashCode() : 0);
		hash = hash * 31 + InvPosB.GetHashCode();
		hash = hash * 31 + (InvACharID != null ? InvACharID.GetHashCode() : 0);
		hash = hash * 31 + (InvBCharID != null ? InvBCharID.GetHashCode() : 0);
		hash = hash * 31 + deleteAfterUse.GetHashCode();
		return hash;
	}

	/// <summary>
	/// Both null gives true and exactly one null gives false. Otherwise the result comes from
	/// Equals.
	/// </summary>
	public static bool operator ==(ALInvAction a, ALInvAction b) {
		if(System.Object.ReferenceEquals(a, null) || System.Object.ReferenceEquals(b, null)) {
			return System.Object.ReferenceEquals(a, null) == System.Object.ReferenceEquals(b, null);
		}

		return a.Equals(b);
	}
	
	public static bool operator !=(ALInvAction a, ALInvAction b) {
		if(System.Object.ReferenceEquals(a, null) || System.Object.ReferenceEquals(b, null)) {
			return !(System.Object.ReferenceEquals(a, null) == System.Object.ReferenceEquals(b, null));
		}

		return !(a.Equals(b));
	}

	public float ClientTime {
		get {
			return clientTime;
		}
	}

	public override string ToString() {
		// A swap prints both sides, each with its character ID, and the doubled braces print
		// literal braces. Any other kind prints only the action, ItemA and its position.
		if(InvAction == InvActionEnum.Swap) {
			return string.Format("ALInvAction({0}, {{{1}, {2}, {3}}}, {{{4} {5}, {6}}})",
				InvAction, 
				ItemA != null ? ItemA.ToString() : "NULL", InvPosA, InvACharID,
				ItemB != null ? ItemB.ToString() : "NULL", InvPosB, InvBCharID
			);
		} else {
			return string.Format("ALInvAction({0}, {1}, {2})", InvAction, ItemA, InvPosA);
		}
	}

}

/// <summary>
/// Immutable record of a maneuver id, the equipment slot that triggered it and the target's short
/// id. ClientTime is always 0.
/// </summary>
public class ALManeuver : IAuditAction {
	private readonly int maneuverActionId;
	private readonly EquipmentSlot triggerAction;
	private readonly int targetShortId;

	public ALManeuver(int _maneuverActionId, EquipmentSlot _triggerAction, int _targetShortId) {
		maneuverActionId = _maneuverActionId;
		triggerAction = _triggerAction;
		targetShortId = _targetShortId;
	}

	public override string ToString() {
		return string.Format("maneuver {0} {1} {2}", maneuverActionId, triggerAction, targetShortId);
	}

	#region IAuditAction
	public bool Equals(IAuditAction other) {
		var alManeuver = other as ALManeuver;
		return alManeuver != null
			&& alManeuver.maneuverActionId == maneuverActionId
			&& alManeuver.triggerAction == triggerAction
			&& alManeuver.targetShortId == targetShortId;
	}

	public override bool Equals(object other) {
		return Equals(other as IAuditAction);
	}
	
	public override int GetHashCode() {
		int hash = 23;
		hash = hash * 31 + GetType().GetHashCode();
		hash = hash * 31 + maneuverActionId.GetHashCode();
		hash = hash * 31 + triggerAction.GetHashCode();
		hash = hash * 31 + targetShortId.GetHashCode();
		return hash;
	}

	public float ClientTime {
		get {
			return 0f;
		}
	}
	#endregion

	#region ICopperSerializer
	public class Serializer : Copper.ICopperSerializer<ALManeuver> {
		public Serializer() {}
		/// <summary>
		/// Field order here must match Read: int32, one byte for the slot, int32.
		/// </summary>
		public void Write(Lidgren.Network.NetBuffer buf, ref ALManeuver ali) {
			buf.Write(ali.maneuverActionId);
			buf.Write((byte) ali.triggerAction);
			buf.Write(ali.targetShortId);
		}
		public void Read(Lidgren.Network.NetBuffer buf, out ALManeuver ali) {
			int maneuverActionId = buf.ReadInt32();
			EquipmentSlot triggerAction = (EquipmentSlot) buf.ReadByte();
			int targetShortId = buf.ReadInt32();

			ali = new ALManeuver(maneuverActionId, triggerAction, targetShortId);
		}
		/// <summary>
		/// A fixed 9 bytes (4 + 1 + 4) for every instance, matching what Write emits.
		/// </summary>
		public int GetSize(ref ALManeuver ali) {
			return 
				4 + // manueverActionId
				1 + // triggerAction
				4; // targetShortId
		}
	}
	#endregion

}

/// <summary>
/// Snapshot of one input tick for a unit. It holds steering values, fire and slot bit masks and
/// flags, plus optional check data on position, rotation and aim for comparing replays.
/// </summary>
public class ALInputAction : IAuditAction {
	private readonly uint fireActions;
	private readonly float rudder;
	private readonly float throttle;
	private readonly UnitScript.States state;
	private readonly ushort slotActions;
	private readonly bool chill;
	private readonly bool teleport;
	private readonly uint idx;
	private readonly int targetShortId;
	private readonly float gunRotation;
	private readonly SteerType activeSteerType;

	// checking
	private bool hasCheckData;
	private float checkPosX;
	private float checkPosY;
	private float checkRotation;
	private float checkAim;

	/// <summary>
	/// Passes 0 for both masks and then fills them through the out parameters of
	/// MasksFromSlotActions. This works because readonly fields may be assigned in a constructor
	/// body.
	/// </summary>
	public ALInputAction(IUnitController source, UnitScript.States state, uint idx, int targetShortId, SteerType activeSteerType)
		: this(0, source.getRudder(), source.getThrottle(), state, 0, source.getActionChill(), source.getActionTeleport(), idx, targetShortId, activeSteerType)
	{
		AuditUnitStubController.MasksFromSlotActions(source, out slotActions, out fireActions);
	}

	public ALInputAction(uint fireActions, float rudder, float throttle, UnitScript.States state, ushort slotActions, bool chill, bool teleport, uint idx, int targetShortId, SteerType activeSteerType) {
		this.fireActions = fireActions;
		this.rudder = rudder;
		this.throttle = throttle;
		this.slotActions = slotActions;
		this.state = state;
		this.chill = chill;
		this.teleport = teleport;
		this.idx = idx;
		this.targetShortId = targetShortId;
		this.activeSteerType = activeSteerType;

		this.hasCheckData = false;
	}

	/// <summary>
	/// Can be called more than once. Each call overwrites the earlier check values.
	/// </summary>
	public void AddCheckData(Vector2 position, float rotation, float aim) {
		hasCheckData = true;

		checkPosX = position.x;
		checkPosY = position.y;
		checkRotation = rotation;
		checkAim = aim;
	}

	/// <summary>
	/// True when any fire bit is set. Slot actions alone do not count.
	/// </summary>
	public bool IsInteresting {
		get {
			return fireActions != 0;
		}
	}

	/// <summary>
	/// Copies the stored input onto the stub controller's fields. state and the check data are not
	/// pushed.
	/// </summary>
	public void PushInputTo(AuditUnitStubController controller) {
		controller.fireActions = fireActions;
		controller.rudder = rudder;
		controller.throttle = throttle;
		controller.slotActions = slotActions;
		controller.chill = chill;
		controller.teleport = teleport;
		controller.inputIdx = idx;
		controller.currentManeuverTargetShortId = targetShortId;
		controller.gunRotation = gunRotation;
		controller.activeSteerType = activeSteerType;
	}

	public override string ToString() {
		return string.Format("fire 0x{0:X} acts 0x{1:X} rudd {2} throt {3}",
			fireActions, slotActions, rudder, throttle
		);
	}

	#region IAuditAction
	/// <summary>
	/// idx and gunRotation take no part in equality. hasCheckData must match first, so the check
	/// values are compared only when both sides carry them.
	/// </summary>
	public bool Equals(IAuditAction other) {
		var it = other as ALInputAction;
		return it != null
			&& it.fireActions == fireActions
			&& it.slotActions == slotActions 
			&& it.state == state
			&& it.rudder == rudder
			&& it.throttle == throttle
			&& it.chill == chill
			&& it.teleport == teleport 
			&& it.targetShortId == targetShortId
			&& it.activeSteerType == activeSteerType
			&& it.hasCheckData == hasCheckData
			&& (!this.hasCheckData || ( // Only check if the checks are in place
				checkPosX == it.checkPosX && checkPosY == it.checkPosY && 
				checkRotation == it.checkRotation && checkAim == it.checkAim )
				);
	}

	public override bool Equals(object other) {
		return Equals(other as IAuditAction);
	}
	
	/// <summary>
	/// Every value mixed in here is also compared in Equals, and the check values are included only
	/// under the same flag, so equal actions hash alike.
	/// </summary>
	public override int GetHashCode() {
		int hash = 23;
		hash = hash * 31 + GetType().GetHashCode();
		hash = hash * 31 + fireActions.GetHashCode();
		hash = hash * 31 + slotActions.GetHashCode();
		hash = hash * 31 + rudder.GetHashCode();
		hash = hash * 31 + throttle.GetHashCode();
		hash = hash * 31 + state.GetHashCode();
		hash = hash * 31 + chill.GetHashCode();
		hash = hash * 31 + teleport.GetHashCode();
		hash = hash * 31 + targetShortId.GetHashCode();
		if(hasCheckData) {
			hash = hash * 31 + checkPosX.GetHashCode();
			hash = hash * 31 + checkPosY.GetHashCode();
			hash = hash * 31 + checkRotation.GetHashCode();
			hash = hash * 31 + checkAim.GetHashCode();
		}
		return hash;
	}

	/// <summary>
	/// Client doesn't store this.
	/// </summary>
	public float ClientTime {
		get {
			return 0;
		}
	}

	#endregion

	#region Custom accessors
	public bool HasCheckData {
		get {
			return hasCheckData;
		}
	}

	public Vector2 CheckPosition {
		get {
			return new Vector2(checkPosX, checkPosY);
		}
	}

	public float CheckRotation {
		get {
			return checkRotation;
		}
	}

	public float CheckAim {
		get {
			return checkAim;
		}
	}

	#endregion

	#region Copper Serializer
	public class Serializer : Copper.ICopperSerializer<ALInputAction> {
		public Serializer() {}
		public void Write(Lidgren.Network.NetBuffer buf, ref ALInputAction ali) {
			buf.Write(ali.fireActions);
			buf.Write(ali.rudder);
			buf.Write(ali.throttle);
			buf.Write((byte)ali.state);
			buf.Write(ali.slotActions);
			// Packs eight flags into one byte. The third flag records whether the steer type is
			// Absolute, and Read maps every other value back to Relative.
			buf.WriteBoolBits(
				ali.chill,
				ali.teleport,
				ali.activeSteerType == SteerType.Absolute,
				false, false, false, false, false);
			buf.Write(ali.idx);
			buf.Write(ali.targetShortId);

			// This flag comes before the four optional floats, so Read can tell whether to expect
			// them.
			buf.Write(ali.hasCheckData);
			if(ali.hasCheckData) {
				buf.Write(ali.checkPosX);
				buf.Write(ali.checkPosY);
				buf.Write(ali.checkRotation);
				buf.Write(ali.checkAim);
			}
		}
		public void Read(Lidgren.Network.NetBuffer buf, out ALInputAction ali) {
			uint fireActions = buf.ReadUInt32();
			
			float rudder = buf.ReadFloat();
			float throttle = buf.ReadFloat();
			UnitScript.States state = (UnitScript.States)buf.ReadByte();

			ushort slotActions = buf.ReadUInt16();

			bool chill, teleport, steerTypeAbsolute;
			buf.ReadBoolBits(out chill, out teleport, out steerTypeAbsolute);
			
			uint idx = buf.ReadUInt32();
			int targetShortId = buf.ReadInt32();
			
			// The action is built before the optional check block is read, and that block is then
			// attached with AddCheckData.
			ali = new ALInputAction(fireActions,
				rudder, throttle, state, slotActions,
				chill, teleport, idx, targetShortId,
				steerTypeAbsolute ? SteerType.Absolute : SteerType.Relative);

			bool hasCheck = buf.ReadBoolean();
			if(hasCheck) {
				float checkX = buf.ReadFloat();
				float checkY = buf.ReadFloat();
				float checkRotation = buf.ReadFloat();
				float checkAim = buf.ReadFloat();
				ali.AddCheckData(new Vector2(checkX, checkY), checkRotation, checkAim);
			}

		}
		/// <summary>
		/// Without check data this totals 4+4+4+1+2+1+4+4 = 24 bytes. With check data, 16 more
		/// bytes give 40.
		/// </summary>
		public int GetSize(ref ALInputAction ali) {
			int hasCheckData = 0;
			if(ali.hasCheckData) {
				hasCheckData = 
					4 + // checkPosX
					4 + // checkPosY
					4 + // checkRotation
					4; // checkAim
			}

			return 
				4 + // actions
				4 + // rudder
				4 + // throttle
				1 + // state
				2 + // action slot pressed
				1 + // chill activation, etc	
				4 +	// in idx
				4 + // target short id
				hasCheckData ; // has checkdata
		}
	}
	#endregion
}

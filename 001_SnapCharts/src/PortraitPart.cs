using UnityEngine;
using System;
		
public class PortraitPart : MonoBehaviour
{
	/// <summary>
	/// Declared enum values come first, which is what the cast below relies on.
	/// </summary>
	public string SpeciesName; // Since parts are the only thing in the pool we expose this instead of creating a Species component.
	public PortraitSlotEnum Slot;
	public ushort PartId;
	public PortraitSlotExclusionEnum ExcludeSlot;
	public PortraitSlotEnum ExcludeSlotInternal
	{
		get 
		{ 
			if(this.ExcludeSlot == PortraitSlotExclusionEnum.None)
				throw new System.ArgumentException("Can't get exclusion slot of None in "+this.name);
			// ExclusionEnum is shifted by one for None, so exclusion value 3 maps to slot value 2.
			return (PortraitSlotEnum)((int)this.ExcludeSlot - 1); 
		}
	}
	public override string ToString()
	{
		return string.Format("PortraitPart({0} {1} {2})", base.name, this.Slot.ToString(), this.PartId.ToString());
	}
}

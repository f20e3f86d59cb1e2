/*
 * Indexes the PortraitPart components found on prefab transforms in three ways: by part id, by
 * slot, and by species and slot together. Both constructors feed every transform through AddPart.
 * Lookups warn and return null when nothing is stored, and they return the internal collections
 * rather than copies.
 */
using UnityEngine;
using System.Collections.Generic;
using VeldeNia.Common;

public class PortraitDatabase
{
	Dictionary<ushort,PortraitPart> partsById = new Dictionary<ushort, PortraitPart>();
	Dictionary<PortraitSlotEnum,List<PortraitPart>> partsBySlot = new Dictionary<PortraitSlotEnum, List<PortraitPart>>();
	Dictionary<KeyValuePair<string,PortraitSlotEnum>,List<PortraitPart>> partsBySpeciesSlot = new Dictionary<KeyValuePair<string,PortraitSlotEnum>, List<PortraitPart>>();

	public PortraitDatabase(PathologicalGames.SpawnPool pool)
	{
		foreach(var kvp in pool.prefabs) AddPart(kvp.Value);
	}

	public PortraitDatabase(List<Transform> parts)
	{
		for(int i = 0;i < parts.Count;i++) AddPart(parts[i]);
	}

	void AddPart(Transform partObj)
	{
		var part = partObj.GetComponent<PortraitPart>();
		if(part == null)
		{
			Jot.Warn("Missing PortraitPart component on", partObj.name);
			return;
		}
		// Id 0 marks a part that is left out of every index.
		if(part.PartId <= 0) return;
		// ExcludeSlotInternal throws for None, so the None check has to come first.
		if(part.ExcludeSlot != PortraitSlotExclusionEnum.None && part.ExcludeSlotInternal == part.Slot) {
			Jot.Warn("Part excludes its own slot", part);
		}
		var slot = partsBySlot.GetDefault(part.Slot, null);
		if(slot == null) {
			slot = new List<PortraitPart>();
			partsBySlot[part.Slot] = slot;
		}
		// The part is added to the slot list before the duplicate check, so a duplicate id still
		// appears there. It is kept out of the id and species lists, where the first part wins.
		slot.Add(part);
		if(partsById.ContainsKey(part.PartId)) {
			Jot.Warn("Duplicate part id", part.PartId, part.name, partsById[part.PartId].name);
			return; 
		}
		partsById.Add(part.PartId, part);
		// KeyValuePair compares by its species name and slot values, so separate key instances
		// find the same list.
		var speciesSlotKvp = new KeyValuePair<string, PortraitSlotEnum>(part.SpeciesName, part.Slot);
		var speciesSlot = partsBySpeciesSlot.GetDefault(speciesSlotKvp, null);
		if(speciesSlot == null) {
			speciesSlot = new List<PortraitPart>();
			partsBySpeciesSlot[speciesSlotKvp] = speciesSlot;
		}
		speciesSlot.Add(part);
	}

	public PortraitPart GetPart(ushort partId)
	{
		if(!partsById.ContainsKey(partId)) {
			Jot.Warn("No parts with id", partId);
			return null;
		}
		return partsById[partId];
	}

	public List<PortraitPart> GetParts(PortraitSlotEnum slotName)
	{
		if(!partsBySlot.ContainsKey(slotName)) {
			Jot.Warn("No parts for slot", slotName);
			return null;
		}
		return partsBySlot[slotName];
	}

	public List<PortraitPart> GetParts(string speciesName, PortraitSlotEnum slotName)
	{
		var key = new KeyValuePair<string, PortraitSlotEnum>(speciesName, slotName);
		if(!partsBySpeciesSlot.ContainsKey(key)) {
			Jot.Warn("No parts for species ", speciesName, "in slot", slotName);
			return null;
		}
		return partsBySpeciesSlot[key];
	}

	public Dictionary<ushort, PortraitPart> GetAllParts() { return this.partsById; }
}

/*
 * Describes a portrait as a map from slot to part id and turns it into scene objects, UI images,
 * random picks or JSON text. The build methods look up each id in a PortraitDatabase and skip,
 * with a warning, any id that has no prefab. GetPortraitTransform pairs with PutPortraitTransform,
 * which destroys what it built. GenerateRandomPortrait picks a base, then rolls for Hat, Mask and
 * Deco in shuffled order, and each accepted slot goes through SelectRandomPart, which honours
 * parts that exclude other slots. Serialize and FromString convert the map to and from JSON keyed
 * by enum names.
 */
using VeldeNia.Common;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

// represents the parts of a single robot portrait. also includes the random generation logic
public class Portrait
{
    /// <summary>
    /// Each slot holds at most one part id; assigning a slot again replaces the earlier id.
    /// </summary>
    public Dictionary<PortraitSlotEnum, ushort> parts = new Dictionary<PortraitSlotEnum, ushort>();

    public Transform GetPortraitTransform(PortraitDatabase db)
    {
        var root = new GameObject("portrait").transform;
        foreach (var p in parts)
        {
            var partPrefab = db.GetPart(p.Value);
            if (partPrefab == null)
            {
                Jot.Warn("No prefab for", p.Key, "with id", p.Value);
                continue;
            }

            // Each part is created at its prefab's own local position and rotation; SetParent with
            // false keeps those local values, so they become the offset from the root.
            PortraitPart portraitPart = UnityEngine.Object.Instantiate(partPrefab,
                partPrefab.transform.localPosition,
                partPrefab.transform.localRotation
            );
            portraitPart.transform.SetParent(root, false);
        }

        // root is already a Transform, so this returns the root itself.
        return root.transform;
    }

    public RectTransform GetPortraitRectTransform(PortraitDatabase db)
    {
        var root = new GameObject("portrait");

        RectTransform rect = root.AddComponent<RectTransform>();

        foreach (var p in parts)
        {
            var partPrefab = db.GetPart(p.Value);
            if (partPrefab == null)
            {
                Jot.Warn("No prefab for", p.Key, "with id", p.Value);
                continue;
            }
            // Named from slot and id, e.g. Hat_12 for id 12 in the Hat slot. Only the sprite is
            // copied, not the prefab's position, and the images follow dictionary order, which
            // decides which one draws on top.
            GameObject partCopyObject = new GameObject(p.Key.ToString() + "_" + p.Value.ToString());
            Image partCopyImage = partCopyObject.AddComponent<Image>();
            partCopyImage.sprite = partPrefab.gameObject.GetComponent<SpriteRenderer>().sprite;
            partCopyObject.transform.SetParent(rect, false);
        }

        return rect;
    }

    public static void PutPortraitTransform(Transform portrait)
    {
        // Destroys the whole object tree built by GetPortraitTransform; Unity removes it at the
        // end of the frame.
        UnityEngine.Object.Destroy(portrait.gameObject);
    }

    //--------------------------------------------------------
    //
    // portrait manipulation functions
    //
    //--------------------------------------------------------
    public PortraitPart GetPart(PortraitSlotEnum slot, PortraitDatabase db)
    {
        // Returns null both when the slot is empty and when the database has no part for the
        // stored id.
        if (parts.ContainsKey(slot))
        {
            ushort id = parts[slot];
            var part = db.GetPart(id);
            return part;
        }

        return null;
    }

    public void SelectRandomPart(string speciesName, PortraitSlotEnum slotName, PortraitDatabase db, ref Rng rng)
    {
        // If any part already chosen excludes this slot, the slot is left empty.
        foreach (var part in parts)
        {
            var p = GetPart(part.Key, db);
            if (p.ExcludeSlot != PortraitSlotExclusionEnum.None && p.ExcludeSlotInternal == slotName)
            {
                return;
            }
        }
        var partList = db.GetParts(speciesName, slotName);
        // Having no candidates for this species and slot also leaves the slot unchanged.
        if (partList == null || partList.Count == 0)
            return;

        const int TRIES = 10;
        // Makes up to ten draws, rejecting any draw whose excluded slot is already filled. The
        // loop continues after an accepted draw, so each accepted draw overwrites the previous one
        // and the last accepted draw is kept.
        for (int i = 0; i < TRIES; i++)
        {
            var part = partList[rng.GetNext(partList.Count)];

            if (part.ExcludeSlot != PortraitSlotExclusionEnum.None && parts.ContainsKey(part.ExcludeSlotInternal))
                continue;

            parts[slotName] = part.PartId;
        }
    }

    //--------------------------------------------------------
    //
    // portrait generation functions
    //
    //--------------------------------------------------------
    public static Portrait GenerateRandomPortrait(PortraitDatabase db, ref Rng rng)
    {
        var result = new Portrait();

        // Get a random base
        var bases = db.GetParts(PortraitSlotEnum.Base);
        // The base is always chosen, and its species name limits the candidates for the other
        // slots.
        var selectedBase = bases[rng.GetNext(bases.Count)];
        result.parts[PortraitSlotEnum.Base] = selectedBase.PartId;

        var types = new List<PortraitSlotEnum> { PortraitSlotEnum.Hat, PortraitSlotEnum.Mask, PortraitSlotEnum.Deco };
        // The order is shuffled with a generator from DeriveRng, while the inclusion rolls below
        // draw from rng itself. Order matters because a part chosen earlier can exclude a later
        // slot.
        Rng sr = rng.DeriveRng();
        types.ShuffleInPlace(ref sr);

        for (int i = 0; i < types.Count; i++)
        {
            var type = types[i];
            switch (type)
            {
            case PortraitSlotEnum.Hat:
                // A slot is skipped when its roll is above its threshold: Hat is kept on rolls up
                // to 0.7, Mask up to 0.3 and Deco up to 0.4. For example, a roll of 0.5 keeps Hat
                // but would skip Mask or Deco.
                if (rng.GetNextFloat() > 0.7f)
                    continue;
                break;

            // Masks should be rarer
            case PortraitSlotEnum.Mask:
                if (rng.GetNextFloat() > 0.3f)
                    continue;
                break;

            case PortraitSlotEnum.Deco:
                if (rng.GetNextFloat() > 0.4f)
                    continue;
                break;
            }

            result.SelectRandomPart(selectedBase.SpeciesName, types[i], db, ref rng);
        }

        return result;
    }

    //--------------------------------------------------------
    //
    // serialization
    //
    //--------------------------------------------------------
    public string Serialize()
    {
        // jsonUtil can't serialize enums (or at least it will silently fail) :-(
        var stringSlots = new Dictionary<string, ushort>(parts.Count);
        foreach (var p in parts)
        {
            // Keys become enum names, so a portrait serializes as text like {"Base":3,"Hat":17}.
            stringSlots.Add(p.Key.ToString(), p.Value);
        }

        return LitJson.JsonMapper.ToJson(stringSlots);
    }

    public static Portrait FromString(string serialized)
    {
        Portrait result = null;

        // Null or empty input gives null rather than an empty portrait.
        if (string.IsNullOrEmpty(serialized))
            return result;

        // First, parse it to strings
        var stringSlots = LitJson.JsonMapper.ToObject<Dictionary<string, ushort>>(serialized);
        if (stringSlots == null)
            return result;

        // Then map from strings to enums
        var enumSlots =  new Dictionary<PortraitSlotEnum, ushort>(stringSlots.Count);
        foreach (var p in stringSlots)
        {
            PortraitSlotEnum enumVal;
            // Unknown slot names are logged and dropped; the remaining slots still load.
            if (!Utils.ParseEnum<PortraitSlotEnum>(p.Key, out enumVal))
            {
                ErrorTrackingIntegration.LogError("Cannot parse enum key in portrait", p.Key + " in " + serialized);
                continue;
            }
            enumSlots.Add(enumVal, p.Value);
        }

        result = new Portrait();
        result.parts = enumSlots;
        return result;
    }

    public override string ToString()
    {
        // Returns the same JSON as Serialize.
        return Serialize();
    }

}

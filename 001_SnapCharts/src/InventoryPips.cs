/*
 * Shows one pip per cargo slot of the local player's inventory, using the used prefab for filled
 * slots and the empty prefab otherwise. Each frame, Update packs slot use into a bitmask. It
 * respawns the pips through DisplaySlots only when the mask or the capacity changes, and recolours
 * filled pips when needed.
 */
using System.Collections.Generic;
using PathologicalGames;
using UnityEngine;
using UnityEngine.UI;

public class InventoryPips : MonoBehaviour 
{
    public HorizontalLayoutGroup horizontalLayout;
    public RectTransform emptyPipPrefab;
    public RectTransform usedPipPrefab;
    public Color normalUsedColor;

    private Color lastUsedColor;
    /// <summary>
    /// The -1 values force a redraw on the first frame that has an inventory.
    /// </summary>
    private int lastStatesInBits = -1;
    private int lastCargoCapacity = -1;
    public List<RectTransform> pips;
    public List<bool> filledSlots;

    /// <summary>
    /// Bit i is set when slot i is used. For example, used, empty, used gives 1 + 4 = 5.
    /// </summary>
    private int boolsToBits(List<bool> bools)
    {
        var value = 0;
        var digit = 1;
        foreach (var b in bools)
        {
            if (b)
            {
                value |= digit;
            }
            digit <<= 1;
        }
        return value;
    }

    private void Update() 
    {
        if (!GlobalConfig.doesRender)
        {
            return;
        }

        filledSlots.Clear();

        // Get a list of every inventory slot that's filled, as well as a boolean flag that represents if
        // every slot is filled
        var unitScript = UnitScript.localPlayerUnitScript;
        // With no unit or inventory, all pips are removed. The capacity is set to -1 so the next
        // real inventory triggers a redraw.
        if (unitScript == null)
        {
            lastStatesInBits = 0;
            lastCargoCapacity = -1;
            DisplaySlots(filledSlots);
            return;
        }

        var inventory = unitScript.GetInventory();
        if (inventory == null)
        {
            lastStatesInBits = 0;
            lastCargoCapacity = -1;
            DisplaySlots(filledSlots);
            return;
        }

        // Despite its name, this ends true only when every cargo slot is used. It is also true
        // when the capacity is 0.
        var itemInFirstSlot = true;
        for (var i = 0; i < inventory.CargoCapacity; ++i)
        {
            var slotUsed = inventory.Cargo[i] != null;
            filledSlots.Add(slotUsed);
            if (!slotUsed)
            {
                itemInFirstSlot = false;
            }
        }

        // Check if we need to update the slots
        var bitStates = boolsToBits(filledSlots);
        var needsUpdate = false;
        if (bitStates != lastStatesInBits || inventory.CargoCapacity != lastCargoCapacity)
        {
            lastStatesInBits = boolsToBits(filledSlots);
            lastCargoCapacity = inventory.CargoCapacity;
            DisplaySlots(filledSlots);
            needsUpdate = true;
        }

        // Set color of all filled pips
        Color requiredColor = itemInFirstSlot ? PlayerHud.Instance.invFullWarning.GetColor() : normalUsedColor;
        // Filled pips take the HUD's full-inventory warning colour when every slot is used. They
        // are recoloured only after a redraw or when the required colour changes.
        if (needsUpdate || lastUsedColor != requiredColor)
        {
            for (int i = 0; i < inventory.CargoCapacity; ++i)
            {
                var slotUsed = filledSlots[i];
                if (slotUsed)
                {
                    var image = pips[i].GetComponent<Image>();
                    image.color = requiredColor;
                }
            }
            lastUsedColor = requiredColor;
        }
    }
	
    /// <summary>
    /// Despawns every old pip to the "UI" pool, then spawns one pip per slot in slot order, so
    /// pips[i] matches slot i. Scale and size are copied from the prefab.
    /// </summary>
    private void DisplaySlots(List<bool> filledSlots)
    {
        // Despawn existing pips.
        var pool = PoolManager.Pools["UI"];
        foreach (var oldPip in pips)
        {
            pool.Despawn(oldPip);
        }
        pips.Clear();

        // Spawn new pips.
        {
            var pipContainer = transform;
            foreach (var isSlotUsed in filledSlots)
            {
                var pipRef = isSlotUsed ? usedPipPrefab : emptyPipPrefab;
                var newPip = pool.Spawn(pipRef, pipContainer) as RectTransform;
                newPip.SetAsLastSibling();
                newPip.gameObject.SetActive(true);
                newPip.localScale = pipRef.localScale;
                newPip.sizeDelta = pipRef.sizeDelta;
                pips.Add(newPip);
            }
        }
    }
}

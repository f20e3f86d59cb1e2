/*
 * Describes an entity recipe read from config. A scalar node gives only a name and clears the
 * prefab, which marks the recipe as a unit. A dictionary node fills the fields by reflection, and
 * ToString tags units and lore text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using DarkConfig;
using Inventory;


public class EntityRecipe {
    [ConfigMandatory]
    public string name;

    public string prefabName;

    /// <summary>
    /// A null prefab name is the only thing that marks a unit.
    /// </summary>
    public bool IsUnit { get { return prefabName == null; } }
    public bool IsLoreText { get { return prefabName == "LoreText"; } }


    public override string ToString() {
        if (IsUnit) {
            return string.Format("{0} (UNIT)", name);

        } else if (IsLoreText) {
            return string.Format("{0} (LORE)", name);

        } else {
            return string.Format("{0} / {1}", name, prefabName);
        }
    }

    public static EntityRecipe FromDoc(EntityRecipe existing, DocNode doc) {
        if (existing == null) {
            existing = new EntityRecipe();
        }

        if (doc.Type == DocNodeType.Scalar) {
            existing.prefabName = null;
            existing.name = doc.StringValue;
        }

        if (doc.Type == DocNodeType.Dictionary) {
            ConfigReifier.SetFieldsOnObject(ref existing, doc);
        }

        // A recipe with no name yields null, even when an existing object was passed in and has
        // already been changed.
        if (string.IsNullOrEmpty(existing.name)) {
            return null;
        }

        return existing;
    }
}

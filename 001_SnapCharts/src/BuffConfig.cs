/*
 * Holds a buff's config record: its mandatory id and effects, HUD display settings, stacking and
 * expiry rules, and dialogue lists keyed by name. FromDoc fills a given instance, or a new one
 * when it is null, through ConfigReifier.SetFieldsOnObject.
 */
using System;
using System.Collections.Generic;
using DarkConfig;
using UnityEngine;

public class BuffConfig
{
    [ConfigMandatory]
    public string id;
    public float hudSortPriority;
    public bool hudVisible = true;
    public Color hudColorBackground = new Color(0.2f, 0.2f, 0.2f);
    public Color hudColorBar = new Color(0.6f, 0.6f, 0.6f);
    public bool hudStacks = true;
    public BuffStackOverflowRule stackOverflowRule;
    public bool expireOnServerLeave;
    public TimeSpan expireAfter;
    public int stacks = 1;
    public bool attachToPlane;
    [ConfigMandatory]
    public BuffEffectConfig[] effects;
    public Dictionary<string, BuffDialogueConfig[]> dialogue;
    public static readonly string[] dialogueKeys = new string[] { "onStart", "onEnd" };

    public static BuffConfig FromDoc(BuffConfig existing, DocNode doc)
    {
        if (existing == null)
        {
            existing = new BuffConfig();
        }

        // The field initializers above, such as stacks = 1 and hudVisible = true, are the values
        // in place before the doc is applied.
        ConfigReifier.SetFieldsOnObject(ref existing, doc);

        return existing;
    }

    public override string ToString()
    {
        return string.Format("BuffConfig(id={0})", id);
    }
}

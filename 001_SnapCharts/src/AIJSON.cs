/*
 * Defines the data an AI state machine is configured with: states holding property updates and
 * resets, timed events with weighted speech options, move and action rules, and conditional
 * transitions. SpeechOption and Condition fill themselves from a DarkConfig DocNode through
 * ConfigReifier. AIStates indexes a tree of states by name and records each substate's parent,
 * while State walks that tree depth-first.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using DarkConfig;

[System.Serializable]
public class SpeechOption : ReliablyHashable
{
    public float weight = 1.0f;
    public string nonLocalizedText;
    public string barkKey;
    public AISpeechFormat format;
    AISpeechFormat[] formats = new AISpeechFormat[0];
    public string portrait;
    public string audio;

    string id;
    
    /// <summary>
    /// Fills the given instance, or a new one when null, then derives format and barkKey from the
    /// fields just set.
    /// </summary>
    public static SpeechOption FromDoc(SpeechOption instance, DocNode doc)
    {
        if (instance == null)
        {
            instance = new SpeechOption();
        }
        ConfigReifier.SetFieldsOnObject(ref instance, doc);

        // A non-empty formats list overrides any format set directly: starting from 0, each entry
        // is ORed in, so formats [A, B] yields A | B.
        if (instance.formats.Length > 0)
        {
            instance.format = (AISpeechFormat)0;
            for(int i = 0; i < instance.formats.Length; ++i)
            {
                instance.format |= instance.formats[i];
            }
        }


        // A non-empty id replaces whatever barkKey was set.
        if (!string.IsNullOrEmpty(instance.id))
        {
            instance.barkKey = instance.id;
        }

        return instance;
    }

    /// <summary>
    /// Each step multiplies the running value by 397 and XORs in the next field's hash, so the
    /// field order is part of the result. formats and id count only through format and barkKey.
    /// </summary>
    public int GetReliableHash()
    {
        int result = 0;

        result = result * 397 ^ ReliableHash.GetReliableHash(weight);
        result = result * 397 ^ ReliableHash.GetReliableHash(nonLocalizedText);
        result = result * 397 ^ ReliableHash.GetReliableHash(barkKey);
        result = result * 397 ^ ReliableHash.GetReliableHash(format);
        result = result * 397 ^ ReliableHash.GetReliableHash(portrait);
        result = result * 397 ^ ReliableHash.GetReliableHash(audio);

        return result;
    }
}


[System.Serializable]
public class ModalEvent
{
    [ConfigMandatory]
    public EventCode code;
    public string name;
    public float value;
    public float delay;
    public int maxChildren;
    public OffsetConfig offset;
    public SpeechOption[] speechOptions;
    public SpawnParam[] spawnParams;
    public bool isImmediate;
    public float scale = 1;
}

[System.Serializable,ConfigMandatory]
public class PropertyReset : object
{
    public string name;
}

[System.Serializable,ConfigMandatory]
public class PropertyUpdate : object
{
    public string name;
    public float value;
}

public class TransitionOption : object
{
    [ConfigMandatory]
    public string toState;
    public float weight = 1;
}

public class Condition :  object
{
    [ConfigMandatory]
    public ConditionCode code;
    public string name;
    public float value;
    public float value2;
    public float valueR;

    public Condition[] subconditions;
    public TransitionOption[] options;

    /// <summary>
    /// Same pattern as SpeechOption.FromDoc, but nothing is derived after the reifier runs.
    /// </summary>
    public static Condition FromDoc(Condition existing, DocNode doc)
    {
        if(existing == null)
        {
            existing = new Condition();
        }

        ConfigReifier.SetFieldsOnObject(ref existing, doc);

        return existing;
    }
}

[System.Serializable]
public class Transition : Condition
{
    public string toState;
}

[System.Serializable]
public class MoveRule : object
{
    [ConfigMandatory]
    public MoveCode code;
    public string name;
    public float value;
    public RotateCode rotateCode;
    public float rotateValue;

    /// <summary>
    /// A rule built with no arguments loiters.
    /// </summary>
    public MoveRule()
    {
        code = MoveCode.Loiter;
    }

    public MoveRule(MoveCode mc)
    {
        code = mc;
    }

    public MoveRule(MoveCode mc, string mps)
    {
        code = mc;
        name = mps;
    }

    public MoveRule(MoveCode mc, float mpn)
    {
        code = mc;
        value = mpn;
    }

    public MoveRule(MoveCode mc, string mps, float mpn)
    {
        code = mc;
        name = mps;
        value = mpn;
    }

    public override string ToString()
    {
        return string.Format("{0} name={1} value={2} rot={3} rotValue={4}", code, name, value, rotateCode, rotateValue);
    }
}

[System.Serializable]
public class ActionRule : object
{
    [ConfigMandatory]
    public ActionCode code;

    public override string ToString()
    {
        return string.Format("{0}", code);
    }
}

[System.Serializable]
public class State :  object
{
    public string name;
    public PropertyUpdate[] updates;
    public PropertyReset[] resets;
    public ModalEvent[] events;
    public MoveRule moveRule;
    public ActionRule actionRule;
    public Transition[] transitions;

    /// <summary>
    /// Not serialized; code that builds the tree fills it. Every reader here treats null as no
    /// children.
    /// </summary>
    [System.NonSerialized]
    public State[] substates;

    /// <summary>
    /// Descends through the first substate until one has none: if this state has [X, Y] and X has
    /// [Z], the result is Z.
    /// </summary>
    public State GetFirstLeaf()
    {
        if(substates == null || substates.Length == 0)
        {
            return this;
        }

        return substates[0].GetFirstLeaf();
    }

    public override string ToString()
    {
        if(this == null) return string.Empty;
        return name;
    }

    /// <summary>
    /// Pre-order depth-first: each state is yielded before its whole subtree, then its next
    /// sibling. A null states array throws once enumeration starts.
    /// </summary>
    public static IEnumerable<State> WalkStates(State[] states)
    {
        foreach(var state in states)
        {
            yield return state;
            foreach(var substate in WalkSubstates(state))
            {
                yield return substate;
            }
        }
    }

    public static IEnumerable<State> WalkSubstates(State state)
    {
        if(state.substates == null) yield break;
        
        foreach(var substate in state.substates)
        {
            yield return substate;
            
            foreach(var subsubstate in WalkSubstates(substate))
            {
                yield return subsubstate;
            }
        }
    }
}

public class AIStates
{
    public string name;
    public List<State> states = new List<State>();
    public Dictionary<string, State> statesByName = new Dictionary<string, State>();
    
    /// <summary>
    /// Each substate maps to its direct parent; top-level states have no entry.
    /// </summary>
    public Dictionary<State, State> stateParents = new Dictionary<State, State>();

    /// <summary>
    /// Without isAppend the three collections are cleared first. Only the given states go into
    /// states; their descendants are reachable through statesByName and stateParents. Null _states
    /// adds nothing.
    /// </summary>
    public void Import(IEnumerable<State> _states, bool isAppend)
    {
        if(!isAppend)
        {
            states.Clear();
            statesByName.Clear();
            stateParents.Clear();
        }

        if(_states != null)
        {
            foreach(var state in _states)
            {
                states.Add(state);
                ImportState(state);
            }
        }
    }

    /// <summary>
    /// Indexes st and its whole subtree. On a duplicate name the state visited last wins; a null
    /// name throws, as Dictionary rejects null keys.
    /// </summary>
    void ImportState(State st)
    {
        statesByName[st.name] = st;
        
        if(st.substates != null)
        {
            for(int i = 0; i < st.substates.Length; ++i)
            {
                State substate = st.substates[i];
                statesByName[substate.name] = substate;                
                stateParents[substate] = st;

                ImportState(substate);
            }
        }
    }
}

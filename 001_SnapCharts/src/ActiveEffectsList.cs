/*
 * Keeps one timed effect and one permanent immunity factor per EffectType, both indexed by the
 * enum's integer value, so every EffectType must cast to an index below 21. Set fills a slot,
 * Update counts durations down and empties expired slots, and the strength getters combine a
 * slot's amount with its immunity. Slots are structs, so each method copies a slot, changes the
 * copy and writes it back.
 */
using System;
using DarkConfig;
using UnityEngine;

public class ActiveEffectsList
{
    
    public struct ActiveEffect
    {
        public float duration;
        public float amount;

        public void Clear()
        {
            duration = 0;
            amount = 0;
        }

        public override string ToString()
        {
            return String.Format("ActiveEffect({0}, {1})", duration, amount);
        }
    }



    public ActiveEffect[] _effects = new ActiveEffect[21]; // All active effects with duration
    public float[] _permanentImmunityFactors = new float[21]; // An effect can be [strength*(1-permanentImmunity)]

    public void Clear()
    {
        for (int i = 0; i < _effects.Length; i++)
        {
            Clear((EffectType) i);
        }
    }
    
    public void Clear(EffectType effect) 
    {
        var eff = _effects[(int) effect];
        eff.Clear();
        _effects[(int) effect] = eff;
    }
    
    /// <summary>
    /// A slot is emptied only once its duration drops below zero: with 0.1 left and elapsed 0.1 it
    /// sits at 0 and keeps its amount until the next call.
    /// </summary>
    public void Update(float elapsed)
    {
        for (int i = 0; i < _effects.Length; i++)
        {
            var eff = _effects[i];
            eff.duration -= elapsed;
            if (eff.duration < 0)
            {
                eff.Clear();
            }
            _effects[i] = eff;
        }
    }

    public bool IsActiveFor(EffectType effect)
    {
        return GetStrengthOf(effect) > 0;
    }

    /// <summary>
    /// Immunity is clamped to 0..1 first: amount 0.8 with immunity 0.25 gives 0.6, and immunity 1.5
    /// gives 0.
    /// </summary>
    public float GetStrengthOf(EffectType effect) 
    {
        return _effects[(int) effect].amount * (1 - Mathf.Clamp01(_permanentImmunityFactors[(int) effect]));
    }

    public float GetNegativeStrengthOf(EffectType effect)
    {
        return Mathf.Clamp(1 - GetStrengthOf(effect), 0, 1);
    }

    public void ResetPermanentImmunities()
    {
        for (int i = 0; i < _permanentImmunityFactors.Length; i++)
        {
            _permanentImmunityFactors[i] = 0f;
        }
    }
    
    public bool SetPermanentImmunity(EffectType effect, float strength)
    {
        _permanentImmunityFactors[(int) effect] = strength;
        return true; // We applied the immunity
    }
    
    /// <summary>
    /// Refused when the new duration is shorter than the remaining one, or when duration or
    /// strength is not positive; otherwise both fields are replaced, so a weaker strength with a
    /// longer duration overwrites a stronger one.
    /// </summary>
    public bool Set(EffectType effect, float strength, float duration)
    {
        var eff = _effects[(int) effect];
        if (eff.duration > duration ||  duration <= 0f || strength <= 0f) return false;

        eff.amount = strength;
        eff.duration = duration;
        _effects[(int) effect] = eff;
        
        return true; // We applied the effect
    }

    public int Length => _effects.Length;
}

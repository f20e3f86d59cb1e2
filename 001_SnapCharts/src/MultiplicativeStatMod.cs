using UnityEngine;

/**

   Multiplicative Stat Modification, represented by a pair of values, a "mul" and an "add",
   which produce multiple interpretations depending on which API is invoked. These parts are easily stackable.

   Combined into a single scalar
     - The combined value is calculated with the formula mul * (1 + add)

   Applied to a number as separate operations
     - Values are applied separately, with mul occurring first, and then add.

   Encoded into a single number
     - The 1-2 parts of the value are encoded into a single scalar value, though "add" cannot be negative,
       and will be clamped to zero if it is.
     - Values above 1 are assumed to be add values, and are added to the internal "add" stat.
     - Values 1 and below are assumed to be mul values, and are multiplied into the internal "mul" stat.
*/
public struct MultiplicativeStatMod
{
    public float Add;
    public float Mul;
    public int Count { get; internal set; }

    /// <summary>
    /// Identity value: merging it changes nothing, and its zero Count marks that no modifier has
    /// been added yet.
    /// </summary>
    public static MultiplicativeStatMod One = new MultiplicativeStatMod
    {
            Mul = 1,
            Add = 0,
            Count = 0
    };

    public bool IsZero { get { return Mul == 1 && Add == 0; } }

    public void Merge(MultiplicativeStatMod other)
    {
        Add += other.Add;
        Mul *= other.Mul;
        Count += other.Count;
    }

    public MultiplicativeStatMod(float mixedVal)
        : this()
    {
        // Negative input gives a neutral modifier that still counts as one entry.
        if (mixedVal < 0) {
            Mul = 1;
            Add = 0;
            Count = 1;

        } else if (mixedVal <= 1) {
            // Values from 0 to 1 inclusive are pure multipliers; 1 itself is neutral.
            Mul = mixedVal;
            Add = 0;
            Count = 1;
        } else {
            // The excess over 1 is additive, so merging 1.5 twice gives (1 + 1.0) * 1 = 2, not
            // 2.25.
            Mul = 1;
            Add = mixedVal - 1;
            Count = 1;
        }
    }

    public void Merge(float mixedVal)
    {
        Merge(new MultiplicativeStatMod(mixedVal));
    }

    public float CombinedMultiplier { get { return (1 + Add) * Mul; } }

    public float ApplyToValue(float val)
    {
        return val * CombinedMultiplier;
    }

    // Useful for returning the stacked multiplier value when receiving 'count' stacked values, each one seen from the outside like this.
    public void Times(int count)
    {
        Add *= count;
        // Mul compounds per stack while Add grows linearly: Mul 0.9 times 3 gives 0.729.
        Mul = Mathf.Pow(Mul, count);
        Count *= count;
    }

    public override string ToString()
    {
        return string.Format("[{3}x -> *{0}|+{1}|{2}]", Mul, Add, CombinedMultiplier, Count);
    }

    // In order to work around the geometric nature of multiplicative non-linear values, pull it back down to a fractional-count representation, and use fractional counting math,
    //  so you can simply remap the count to a new value that reflects a different specific value.
    public MultiplicativeStatMod EnsureCountCapAndRecalc(int cap)
    {
        // A cap equal to Count falls through and rebuilds the same values.
        if (cap > Count)
            return this;
        if (Count <= 0)
            return One;

        // Each entry is treated as an equal share. For example, Count 4, Add 2, Mul 0.6561 and cap
        // 2 give Add 1 and Mul 0.81.
        return new MultiplicativeStatMod
        {
                Add = ((Add/Count)*cap),
                Mul = Mathf.Pow(Mul, ((1f/Count)*cap)),
                Count = cap
        };
    }
}

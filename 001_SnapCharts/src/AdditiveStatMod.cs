/// <summary>
/// Holds a flat bonus plus how many stacks it represents, so merges, multiplication and capping can
/// scale the bonus by stack count; ApplyToValue adds the total to a value and Zero is the empty
/// instance with no stacks.
/// </summary>
public struct AdditiveStatMod
{
    public float Add;
    public int Count { get; internal set; }   // Count of stacks added together


    public AdditiveStatMod(float val)
    {
        Add = val;
        Count = 1;  // 1 'stack'
    }

    public bool IsZero => (Add == 0.0f);


    public void Merge(AdditiveStatMod other)
    {
        Add += other.Add;
        Count += other.Count;
    }
    public void Merge(float val)
    {
        Merge(new AdditiveStatMod(val));
    }

    public float ApplyToValue(float val)
    {
        return val + Add;
    }

    public void Times(int count)
    {
        Add *= count;
        Count *= count;
    }

    public override string ToString()
    {
        return string.Format("[{0}x -> +{1}]", Count, Add);
    }

    /// <summary>
    /// Returns this unchanged when cap exceeds Count, otherwise rescales per stack to cap stacks:
    /// Add 6 over 3 stacks with cap 2 gives 6 / 3 * 2 = 4 over 2 stacks.
    /// </summary>
    public AdditiveStatMod EnsureCountCapAndRecalc(int cap)
    {
        if (cap > Count)
        {
            return this;
        }
        if (Count <= 0)
        {
            return Zero;
        }
        else
        {
            return new AdditiveStatMod()
            {
                Add = Add / Count * cap,
                Count = cap
            };
        }
    }

    public static AdditiveStatMod Zero = new AdditiveStatMod()
    {
        Add = 0f,
        Count = 0
    };
}

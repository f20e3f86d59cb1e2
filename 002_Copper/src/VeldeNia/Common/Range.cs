using System.Globalization;
using DarkConfig;
using VeldeNia.Common;

/// <summary>
/// A uniform distribution over Start..End. Global, not in VeldeNia.Common, so that in files that
/// also import System the name means this class and not System.Range.
/// </summary>
public class Range : Distribution
{
    public float Start;
    public float End;

    public Range()
    {
    }

    public Range(float start, float end)
    {
        Start = start;
        End = end;
    }

    public override float Generate(ref Rng rng)
    {
        return rng.GetNextFloat(Start, End);
    }

    /// <summary>
    /// Draws from UnityEngine.Random, for values that need not repeat with a seed.
    /// </summary>
    public float Generate()
    {
        return UnityEngine.Random.Range(Start, End);
    }

    /// <summary>
    /// A number n gives n..n; a list [a, b] gives a..b.
    /// </summary>
    public static Range FromDoc(Range existing, DocNode doc)
    {
        if (existing == null)
            existing = new Range();
        if (doc.Type == DocNodeType.Scalar)
        {
            existing.Start = existing.End = ParseFloat(doc);
        }
        else if (doc.Type == DocNodeType.List && doc.Count == 2)
        {
            existing.Start = ParseFloat(doc[0]);
            existing.End = ParseFloat(doc[1]);
        }
        else
        {
            throw new ParseException("Expected a number or a list of two numbers for a Range at " + doc.SourceInformation, null);
        }
        return existing;
    }

    static float ParseFloat(DocNode doc)
    {
        return float.Parse(doc.StringValue, CultureInfo.InvariantCulture);
    }

    public override string ToString()
    {
        return string.Format("Range({0}, {1})", Start, End);
    }
}

using System;
using System.Text;
using VeldeNia.Common;
using UnityEngine;

public class PilotScorePt
{
    /// <summary>
    /// Pairs of raw XP and score that define one level's score curve.
    /// </summary>
    public int xp; // Baseline non-pilot scaled xp sum
    public int score; // Scaled pilot xp sum

    public override string ToString()
    {
        return "[" + xp + ", " + score + "]";
    }
}

public class PilotScoreLevelConfig
{
    public int PilotLevel; // Points for a Pilot with this PilotLevel.
    public PilotScorePt[] ScoreConversion; // Baseline XP to Pilot XP to translate to on-screen score.
    /// <summary>
    /// Sorts once on first use, so later changes to ScoreConversion are not sorted again.
    /// </summary>
    bool isSorted = false; // We only need to sort once, then the repeated sorts are unnecessary

    void CheckSorted()
    {
        if (isSorted) return;
        // Subtraction comparer, fine for XP values that do not overflow an int.
        Array.Sort(ScoreConversion, (a, b) => a.xp - b.xp );
        isSorted = true;
    }

    /// <summary>
    /// Trusts that the data already contains the most recent splits and just gets the final scaled score
    /// </summary>
    /// <param name="xp">The total XP sum of all pilot entities contained in the score entry</param>
    public int ScoreFromXp(int xp)
    {
        // Below the first point this returns its score. Between points it interpolates: points
        // [100,50] and [200,150] give xp 150 a score of 100.
        CheckSorted();
        // Trust that the XP has already been split...
        for (int i = 0; i < ScoreConversion.Length; i++)
            if (xp < ScoreConversion[i].xp) {
                // Found bounds to interpolate between
                if (i == 0)
                    return ScoreConversion[i].score;

                var before = ScoreConversion[i - 1];
                var after = ScoreConversion[i];
                var t = Mathf.InverseLerp (before.xp, after.xp, xp);
                var result = Mathf.RoundToInt (Mathf.Lerp (before.score, after.score, t));
                Jot.Out("Computing score from XP points", PilotLevel, before, after, xp, result);
                return result;
            }

        // Over the max or no bands found... extrapolate off the last point
        var last = ScoreConversion [ScoreConversion.Length - 1];
        // Past the last point the last score/xp ratio is extended: [200,150] with xp 400 gives
        // 300. A last xp of 0 divides by zero.
        return Mathf.RoundToInt ((float)last.score / last.xp * xp);
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.AppendFormat("Level={0} ", PilotLevel);
        for (int i = 0; i < ScoreConversion.Length; i++)
        {
            sb.Append(ScoreConversion[i]);
            sb.Append("  ");
        }
        return sb.ToString();
    }
}

// Specifies stepped mapping from the level of pilot they're playing to the
// score of their run (and accumulated lifetime score). 
//
// Note that the selection of the current pilot level is not done by the client.
// The server itself tells the game client what scoring scheme its doing.
//
// This system assumes mapping function from xp to score such that the mathematical
// derivative of that function (e.g. "change in score per xp") is ALWAYS positive (score
// is always strictly increasing, but not nesessarily LINEARLY increasing as xp rises)
public class PilotScoreConfig
{
    /// <summary>
    /// Score curves by pilot level; each one applies from its level up to the next.
    /// </summary>
    public PilotScoreLevelConfig[] PilotLevels;
    bool isSorted = false; // We only need to sort once, then the repeated sorts are unnecessary

    void CheckSorted()
    {
        if (isSorted) return;
        Array.Sort(PilotLevels, (a, b) => a.PilotLevel - b.PilotLevel );
        isSorted = true;
    }

    /// <summary>
    /// Picks the highest level not above pilotLevel, or the lowest level if pilotLevel is below all
    /// of them. An empty array throws.
    /// </summary>
    public PilotScoreLevelConfig GetScoreLevelConfig(int pilotLevel)
    {
        CheckSorted();
        for (int i = 0; i < PilotLevels.Length; i++)
        {
            if (pilotLevel < PilotLevels[i].PilotLevel)
            {
                if (i == 0) return PilotLevels[i];
                return PilotLevels[i - 1];
            }
        }
        return PilotLevels[PilotLevels.Length - 1];
    }
    
    public int ScoreFromXp(int pilotLevel, int xp)
    {
        var scoreLevel = GetScoreLevelConfig(pilotLevel);
        return scoreLevel.ScoreFromXp(xp);
    }
}

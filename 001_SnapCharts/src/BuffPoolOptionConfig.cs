/*
 * An option within a buff pool, carrying a weight, its buff ids, a seedReuse flag and optional
 * conditions. AreConditionsSatisfied checks the conditions against a player record and a plane
 * record, either of which may be null. In AND mode every test that is set must pass; in OR mode
 * any one passing is enough. The mode applies to each field set on each entry, not only to whole
 * entries.
 */
using VeldeNia.Common;

public class BuffPoolOptionConfig
{
    public float weight = 1;
    public string[] buffs;
    public bool seedReuse;
    public BuffPoolConditionConfig[] conditions;  // used if defined; ALL conditions in array must pass

    /// <summary>
    /// Returns true when there are no conditions. Passing booleanOr = true makes the top-level list
    /// an OR instead of an AND.
    /// </summary>
    public bool AreConditionsSatisfied(PlayerRecord playerRecord, Pilot.IPlaneRecord planeRecord, bool booleanOr = false)
    {
        if(conditions == null)
        {
            return true;
        }

        return AreConditionsSatisfied(conditions, playerRecord, planeRecord, booleanOr);
    }

    /// <summary>
    /// Walks each entry and tests its set fields in this order: or, not, and, pilot level, plane
    /// class, plane level, quest. Fields that are not set are skipped. A failing test returns false
    /// in AND mode, and a passing test returns true in OR mode. Reaching the end returns
    /// !booleanOr: an empty list is true as an AND and false as an OR. Example:
    /// [{pilotLevelAboveOrEq: 5, or: [{planeClass: "x"}, {quest: "q"}]}] needs plane class x or
    /// quest q done, and also pilot level 5 or more.
    /// </summary>
    static bool AreConditionsSatisfied(BuffPoolConditionConfig[] conditions, PlayerRecord playerRecord, Pilot.IPlaneRecord planeRecord, bool booleanOr = false)
    {
        if(conditions == null)
        {
            return true;
        }

        for(int i = 0; i < conditions.Length; i++)
        {
            var c = conditions[i];

            // The nested list is evaluated as an OR, so one passing entry makes it true.
            if(c.or != null)
            {
                var result = AreConditionsSatisfied(c.or, playerRecord, planeRecord, true);
                if(result)
                {
                    if(booleanOr)
                    {
                        // shortcircuit (TRUE OR (...) = TRUE)
                        return true;
                    }
                }
                else if(!booleanOr)
                {
                    // shortcircuit (FALSE AND (...) = FALSE)
                    return false;
                }
            }

            if(c.not != null)
            {
                // The list is evaluated as an AND and then negated, so not [A, B] means !(A && B).
                var result = !AreConditionsSatisfied(c.not, playerRecord, planeRecord, false);
                if(result)
                {
                    if(booleanOr)
                    {
                        // shortcircuit (TRUE OR (...) = TRUE)
                        return true;
                    }
                }
                else if(!booleanOr)
                {
                    // shortcircuit (FALSE AND (...) = FALSE)
                    return false;
                }
            }

            if(c.and != null)
            {
                var result = AreConditionsSatisfied(c.and, playerRecord, planeRecord, false);
                if(result)
                {
                    if(booleanOr)
                    {
                        // shortcircuit (TRUE OR (...) = TRUE)
                        return true;
                    }
                }
                else if(!booleanOr)
                {
                    // shortcircuit (FALSE AND (...) = FALSE)
                    return false;
                }
            }

            if(c.pilotLevelAboveOrEq != null)
            {
                // With no player record the level counts as 0, so a threshold of 0 or below still
                // passes.
                int pilotLevel = (playerRecord == null) ? 0 : playerRecord.pilotLevel;

                var result = pilotLevel >= c.pilotLevelAboveOrEq.Value;
                if(result)
                {
                    if(booleanOr)
                    {
                        // shortcircuit (TRUE OR (...) = TRUE)
                        return true;
                    }
                }
                else if(!booleanOr)
                {
                    // shortcircuit (FALSE AND (...) = FALSE)
                    return false;
                }
            }

            if(!string.IsNullOrEmpty(c.planeClass))
            {
                // Both plane tests fail when there is no plane record.
                var result = planeRecord != null && planeRecord.planeClass == c.planeClass;
                if(result)
                {
                    if(booleanOr)
                    {
                        // shortcircuit (TRUE OR (...) = TRUE)
                        return true;
                    }
                }
                else if(!booleanOr)
                {
                    // shortcircuit (FALSE AND (...) = FALSE)
                    return false;
                }
            }

            if(c.planeLevelAboveOrEq != null)
            {
                var result = planeRecord != null && planeRecord.level >= c.planeLevelAboveOrEq.Value;
                if(result)
                {
                    if(booleanOr)
                    {
                        // shortcircuit (TRUE OR (...) = TRUE)
                        return true;
                    }
                }
                else if(!booleanOr)
                {
                    // shortcircuit (FALSE AND (...) = FALSE)
                    return false;
                }
            }

            if(!string.IsNullOrEmpty(c.quest))
            {
                var prevQuests = playerRecord == null ? null : playerRecord.playerData.prevQuests;
                var questData = prevQuests == null ? null : prevQuests.GetDefault(c.quest);
                // Passes only when an earlier quest entry exists for this id and is marked
                // successful.
                var result = questData != null && questData.successful;
                if(result)
                {
                    if(booleanOr)
                    {
                        // shortcircuit (TRUE OR (...) = TRUE)
                        return true;
                    }
                }
                else if(!booleanOr)
                {
                    // shortcircuit (FALSE AND (...) = FALSE)
                    return false;
                }
            }

            // add more conditions here - returning false automatically skip this option
        }

        // if we manage to get through the entire array without returning false, then it was satisfied
        return !booleanOr;
    }
}

/*
 * Folds the stat modifiers in a list that name one stat and use one math kind into a single
 * combined multiplicative or additive modifier.
 */
using System.Collections.Generic;

public static class StatProviderHelpers
{
    public static MultiplicativeStatMod GetMultiplicativeStatModifier(this IList<StatMod> mods, string stat, int contextLevel,
                                                                      PlayerClassConfig.GetLevelBySource levelBySource)
    {
        // Starts from One (Mul 1, Add 0, Count 0), which is also the result for a null list or no
        // matching mods.
        var retv = MultiplicativeStatMod.One;
        
        if (mods != null) {
            for(int i=0; i<mods.Count; i++)
            {
                var mod = mods[i];
                if (mod == null) {
                    continue;
                }

                if (mod.name == stat && mod.math == StatModMath.Multiply) {
                        // A non-leveling mod, or a call without a resolver, counts as level 1;
                        // otherwise the resolver maps the context level and the mod's source to a
                        // level.
                        var level = levelBySource == null || !mod.leveling
                                ? 1
                                : levelBySource(contextLevel, mod.levelingSource);

                        // Merging sums Add values, multiplies Mul values and adds counts, so order
                        // of mods does not change the result.
                        retv.Merge(UnitScript.ComputeMultiplicativeSkillMod(mod.amount, level, mod.leveling));
                }
            }
        }
        
        return retv;
    }

    public static AdditiveStatMod GetAdditiveStatModifier(this IList<StatMod> mods, string stat, StatModMath addMath, int contextLevel,
        PlayerClassConfig.GetLevelBySource levelBySource)
    {
        var retv = AdditiveStatMod.Zero;
        
        if (mods != null) {

            for(int i=0; i<mods.Count; i++)
            {
                var mod = mods[i];
                if (mod == null) {
                    continue;
                }

                // The math kind to match is a parameter here, so one helper serves each additive
                // mode.
                if (mod.name == stat && mod.math == addMath) {
                    var level = levelBySource == null || !mod.leveling
                        ? 1
                        : levelBySource(contextLevel, mod.levelingSource);

                    retv.Merge(UnitScript.ComputeAdditiveSkillMod(mod.amount, level, mod.leveling));
                }
            }
        }
        
        return retv;
    }
}

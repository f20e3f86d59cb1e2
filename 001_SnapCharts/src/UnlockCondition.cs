/*
 * Checks an unlock condition: type Always passes, ClassLevelGreater compares a class's highest
 * level against amount, and any other type fails.
 */
using System.Collections.Generic;
using VeldeNia.Common;
using UnityEngine;

public class UnlockCondition
{
    public UnlockConditionType type;
    public string classname;
    public float amount;

    public UnlockCondition()
    {

    }

    public bool IsConditionMet(Dictionary<string, int> highestPlaneLevels)
    {
        switch (type)
        {
            case UnlockConditionType.Always:
                return true;
            case UnlockConditionType.ClassLevelGreater:
                // The int level is compared as a float, so level 3 meets amount 2.5.
                return highestPlaneLevels.GetDefault(classname, -1) >= amount;
        }
        return false;
    }


}

/*
 * Restores ally energy at the effect rate per second, scaled by frame time; enemies are
 * unaffected.
 */
using UnityEngine;

public class RechargeCloudScript : CloudScript {

    protected override void applyAllyEffect(UnitScript unitScript)
    {
        float change = this._effect * Time.deltaTime;
        unitScript.rechargeEnergy(change);
    }
    protected override void applyEnemyEffect(UnitScript unitScript) {

    }
}

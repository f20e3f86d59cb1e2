/*
 * Gives allies inside the cloud a speed boost; enemies are left unaffected.
 */
using UnityEngine;

public class SpeedCloudScript : CloudScript {

    protected override void applyAllyEffect(UnitScript unitScript) { unitScript.receiveExternalSpeedBoost(_effect, bufftime); }
    protected override void applyEnemyEffect(UnitScript unitScript) { }
}

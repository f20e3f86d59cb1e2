/*
 * A unit controller that does only the base setup and names itself "Player".
 */
using UnityEngine;

public class DummyUnitController : UnitController {

    public override void InitWithUnitConfig(EntityParams initParams, UnitConfig unitConfig) {
        base.InitWithUnitConfig(initParams, unitConfig);

        SetName("Player");
    }
}

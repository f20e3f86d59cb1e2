/*
 * Per-unit controller contract. It is initialised from EntityParams, with or without a UnitConfig,
 * and stepped by LocalUpdate with elapsed time. It is polled for steering, throttle, fire bits and
 * action requests, and is told about death, damage and deactivation.
 */
using UnityEngine;

public interface IUnitController
{
    void InitWithUnitConfig(EntityParams initFlags, UnitConfig unitConfig);
    void Init(EntityParams initFlags);
    void LocalUpdate(float elapsed);
    bool isDirectMoving();
    Vector3 directTargetPos { get; }
    float directTargetRotation { get; }
    float directTargetAngularSpeed { get; }
    float getRudder();
    float getThrottle();
    uint getFireActions();
    bool getActionReturnHome();
    bool getActionTeleport();
    int getManeuverTargetShortId();
    bool getActionChill();
    bool IsSlotActioned(EquipmentSlot actionSlot);
    /// <summary>
    /// This overload narrows the fire action bits to one equipment slot.
    /// </summary>
    uint getFireActions(EquipmentSlot slot);
    string getLabelText();
    void SendUnitMessage(string message, float radiusLimit);
    void OnDeath();
    void OnTakeDamage();
    void OnDeactivation();
    uint getInputIdx();
    float getGunRotation();
    void Tune(InputTuning inputTuning);
    bool WantsToGoForward();
}

/*
 * Keeps four stat labels in step with a player's plane. Awake binds each label to an UpdatableText
 * with its format, and Sync writes fresh values from the player's PlayerScript or sets them to
 * zero.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A minature version of the plane stats that occurs in other screens
/// </summary>
public class UGUIMiniPlaneStats : MonoBehaviour {

    public Text agilityField;
    public Text chargeField;
    public Text attackField;
    public Text repairField;

    public UpdatableText<int> agility;
    public UpdatableText<int> attack;
    public UpdatableText<float> charge;
    public UpdatableText<float> repair;

    bool AreFloatsSame(float a, float b) {
        // Treats floats within 0.01 of each other as equal, so 1.004 and 1.0 match. Used by the
        // charge and repair displays.
        return Mathf.Abs(a - b) < .01f;
    }

    void Awake () {
        agility = new UpdatableText<int>(agilityField, 0, "{0}");
        attack = new UpdatableText<int>(attackField, 0, "{0}");
        charge = new UpdatableText<float>(chargeField, 0f, "{0:0.00}");
        repair = new UpdatableText<float>(repairField, 0f, "{0:0.00}");


        charge.AreSame = AreFloatsSame;
        repair.AreSame = AreFloatsSame;
    }

    public void Sync ( PlayerRecord record ) {
        // Returns without change when data is missing or the entity is not a PlayerScript. Only a
        // record without a unit sets the values to zero.
        if ( record == null || record.playerData == null )
            return;
        if(record.unit != null) {
            var pscript = record.entity as PlayerScript;
            if(pscript == null) {
                return;
            }
            // The cast to int drops any fractional part of the turn rate.
            agility.Value = (int)pscript.maxTurnRate;
            attack.Value = pscript.GetDamageRating();
            charge.Value = pscript.energyRegenRate;
            repair.Value = pscript.healthRegenRate;

        } else {
            agility.Value = 0;
            attack.Value = 0;
            charge.Value = 0f;
            repair.Value = 0f;
        }
    }

    public void Kill () {
    }
}

/*
 * Turns a raw input axis into repeating pulses: a new press or a reversal emits at once, holding
 * the same direction emits again after secondActivationDelay, and then repeats every
 * extraActivationDelay.
 */
using UnityEngine;

public class HoldDelayInput
{
    public float secondActivationDelay;
    public float extraActivationDelay;
    public int rewiredAxisID;
    public float deadzone = 0.5f;

    public float heldSoFar;
    public float heldDirection;
    public float dontEmitForTime;

    public HoldDelayInput(int _rewiredAxisID,
        float _secondActivationDelay,
        float _extraActivationDelay)
    {
        rewiredAxisID = _rewiredAxisID;
        secondActivationDelay = _secondActivationDelay;
        extraActivationDelay = _extraActivationDelay;
    }
    public float Update(float elapsed)
    {
        float value = InputManager.Instance.GetActionAxisRaw(rewiredAxisID);

        float emittance = 0;
        if (Mathf.Abs(value) < deadzone)
        {
            value = 0;
        }
        // While suppressed, heldDirection is not updated, so the first read afterwards is compared
        // with the direction from before.
        if (dontEmitForTime > 0)
        {
            dontEmitForTime -= elapsed;
            return emittance;
        }

        if (value * heldDirection <= 0)
        {
            heldSoFar = 0;
            emittance = value;
        }
        else
        {
            heldSoFar += elapsed;
            if (heldSoFar >= secondActivationDelay)
            {
                emittance = value;
                // Subtracting instead of resetting sets the repeat rate: with delays 0.5 and 0.1,
                // heldSoFar drops to 0.4 and emits again after 0.1 more.
                heldSoFar -= extraActivationDelay;
            }
            else
            {
                emittance = 0;
            }
        }

        heldDirection = value;

        return emittance;
    }
}

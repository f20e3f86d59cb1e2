using UnityEngine;

/// <summary>
/// A strength that other units lend a unit for a while (a damage or speed boost, damage
/// resistance, a shield). Strength is a factor: 1 is no effect. Set holds the given strength for
/// the given time; after that it fades back to 1 over the effect's decay time.
/// </summary>
public class TimedFadeEffect
{
    /// <summary>Decay times: the seconds each effect takes to fade out once its time is up.</summary>
    public static readonly float DamageBoostDecay = 1f;
    public static readonly float SpeedBoostDecay = 0.5f;
    public static readonly float DamageResistDecay = 1f;
    public static readonly float ShieldedDecay = 0.25f;

    readonly float decay;
    float peak = 1f;
    float timeLeft;
    float fadeLeft;

    public TimedFadeEffect(float decay)
    {
        this.decay = decay;
    }

    public float Strength { get; private set; } = 1f;

    /// <summary>
    /// The latest call wins: its strength replaces the current one, held for duration seconds.
    /// </summary>
    public void Set(float strength, float duration)
    {
        peak = strength;
        timeLeft = duration;
        fadeLeft = decay;
        Strength = strength;
    }

    public void Update(float elapsed)
    {
        if (timeLeft > 0f)
        {
            timeLeft -= elapsed;
            if (timeLeft >= 0f)
            {
                return;
            }
            // The part of the step past the end of the hold already fades.
            elapsed = -timeLeft;
            timeLeft = 0f;
        }
        if (fadeLeft > 0f)
        {
            fadeLeft = Mathf.Max(0f, fadeLeft - elapsed);
            Strength = Mathf.Lerp(1f, peak, fadeLeft / decay);
        }
        else
        {
            Strength = 1f;
        }
    }

    public void Reset()
    {
        peak = 1f;
        timeLeft = 0f;
        fadeLeft = 0f;
        Strength = 1f;
    }

    public override string ToString()
    {
        return string.Format("TimedFadeEffect({0:0.##}, {1:0.##}s)", Strength, timeLeft);
    }
}

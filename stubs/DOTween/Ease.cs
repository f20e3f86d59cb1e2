// Stand-in for DOTween's easing (DG.Tweening.Ease): the eases the game names, as the standard easing
// equations (Penner's), written out here.
using System;
using UnityEngine;

namespace DG.Tweening
{
    /// <summary>
    /// These numbers differ from DOTween's, where Unset is 0, Linear is 1 and every ease has a
    /// member, so an ease stored as a number doesn't carry over.
    /// </summary>
    public enum Ease
    {
        Linear,
        InOutSine,
        OutQuad,
        InCubic, OutCubic, InOutCubic,
        OutQuint,
        InExpo, OutExpo,
        InCirc, OutCirc,
        OutElastic,
        OutBack,
        OutBounce
    }

    internal static class EaseFunctions
    {
        const float Back = 1.70158f;
        const float TwoPi = (float)(Math.PI * 2);

        /// <summary>The eased progress for progress p in [0, 1]; 0 maps to 0 and 1 to 1.</summary>
        public static float Evaluate(Ease ease, float p)
        {
            float q = p - 1;
            switch (ease)
            {
                case Ease.InOutSine: return -0.5f * (Mathf.Cos(Mathf.PI * p) - 1);
                case Ease.OutQuad: return -p * (p - 2);
                case Ease.InCubic: return p * p * p;
                case Ease.OutCubic: return q * q * q + 1;
                case Ease.InOutCubic: return p < 0.5f ? 4 * p * p * p : 1 + 4 * q * q * q;
                case Ease.OutQuint: return q * q * q * q * q + 1;
                case Ease.InExpo: return p <= 0 ? 0 : Mathf.Pow(2, 10 * q);
                case Ease.OutExpo: return p >= 1 ? 1 : 1 - Mathf.Pow(2, -10 * p);
                case Ease.InCirc: return 1 - Mathf.Sqrt(1 - p * p);
                case Ease.OutCirc: return Mathf.Sqrt(1 - q * q);
                case Ease.OutElastic:
                    if (p <= 0 || p >= 1) return p <= 0 ? 0 : 1;
                    return Mathf.Pow(2, -10 * p) * Mathf.Sin((p - 0.075f) * TwoPi / 0.3f) + 1;
                case Ease.OutBack: return q * q * ((Back + 1) * q + Back) + 1;
                case Ease.OutBounce:
                    if (p < 1 / 2.75f) return 7.5625f * p * p;
                    if (p < 2 / 2.75f) { p -= 1.5f / 2.75f; return 7.5625f * p * p + 0.75f; }
                    if (p < 2.5f / 2.75f) { p -= 2.25f / 2.75f; return 7.5625f * p * p + 0.9375f; }
                    p -= 2.625f / 2.75f; return 7.5625f * p * p + 0.984375f;
                default: return p;
            }
        }
    }
}

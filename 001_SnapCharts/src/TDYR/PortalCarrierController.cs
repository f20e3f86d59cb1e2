using TMPro;
using UnityEngine;

namespace TDYR
{
    /// <summary>
    /// The portal's art: the carrier's animator (the arrival, the doors, the burnout and the
    /// disappearing) and its three signs (countdown, destination, tier). The portal sets the
    /// animations to a point in time, so they stay in step with the server's clock.
    /// </summary>
    public class PortalCarrierController : MonoBehaviour
    {
        public Animator animator;
        public TMP_Text countdownText;
        public TMP_Text destinationText;
        public TMP_Text tierText;

        public string startState = "Start";
        public string finishState = "Finish";
        public string doorsOpenParameter = "doorsOpen";
        public string disappearTrigger = "disappear";

        /// <summary>
        /// Shows the arrival animation at time t of its duration (t = duration: arrived).
        /// </summary>
        public void SetProgressInStartAnimation(float t, float duration)
        {
            PlayAt(startState, duration > 0f ? t / duration : 1f);
        }

        /// <summary>
        /// Shows the burnout animation t seconds after it began.
        /// </summary>
        public void SetProgressInFinishAnimation(float t)
        {
            PlayAt(finishState, t / Portal.FINISH_ANIMATION_DURATION);
        }

        public void OpenDoors()
        {
            if (animator != null)
            {
                animator.SetBool(doorsOpenParameter, true);
            }
        }

        public void CloseDoors()
        {
            if (animator != null)
            {
                animator.SetBool(doorsOpenParameter, false);
            }
        }

        public void Disappear()
        {
            if (animator != null)
            {
                animator.SetTrigger(disappearTrigger);
            }
        }

        public void SetCountdownText(string text)
        {
            SetText(countdownText, text);
        }

        public void SetDestinationText(string text)
        {
            SetText(destinationText, text);
        }

        public string GetDestinationText()
        {
            return destinationText != null ? destinationText.text : string.Empty;
        }

        public void SetTierText(string text)
        {
            SetText(tierText, text);
        }

        void PlayAt(string state, float normalizedTime)
        {
            if (animator != null)
            {
                animator.Play(state, 0, Mathf.Clamp01(normalizedTime));
            }
        }

        static void SetText(TMP_Text label, string text)
        {
            if (label != null)
            {
                label.text = text;
            }
        }
    }
}

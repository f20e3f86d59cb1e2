/*
 * Shows or hides RankIcon according to UnitStatsDisplay.ShowPilotRank, checked at most about every
 * 0.2 seconds of unscaled time, so checks continue while time is paused.
 */
using UnityEngine;

public class UIUnitStats : MonoBehaviour
{    
    [SerializeField]
    private GameObject RankIcon;
    
    //performance optimisation: update rarely
    const float updateInterval = 0.2f;
    float nextUpdateTime = 0.0f;

    void Update()
    {
        if (Time.unscaledTime >= nextUpdateTime)
        {
            UpdateVisibility();
            // The step is added to the previous scheduled time rather than to the current time, so
            // after a long frame the checks catch up one per frame.
            nextUpdateTime += updateInterval;
        }
    }

    void UpdateVisibility()
    {        
        RankIcon.SetActive(UnitStatsDisplay.ShowPilotRank());
    }

}

/*
 * On every LateUpdate, places the range indicators for the local player's unit, which is looked up
 * afresh from GameClient on each call. It moves to the unit and shows the main and secondary roots
 * only when the unit wants the gun helper and the matching range is positive. Both roots take the
 * same limited gun rotation and are stretched along local Y to their range, and the optional end
 * markers are placed at the tips. When there is no unit, the method returns before touching
 * visibility, so the indicators keep whatever state they last had.
 */
using UnityEngine;


// Needs to be on a gameobject that survives spawn for a plane.
public class AimHelper : MonoBehaviour
{
    public GameObject MainRoot;
    public GameObject SecondaryRoot;

    public GameObject MainEnd;
    public GameObject SecondaryEnd;
    
    public float NormalLength; // For when scale is 1. After limiting length and not using cannon scale is 1.
    public Vector3 LocalOneEnd; // For when scaling on parent objects. MainRoot scale = mainLength / NormalLength.

    UnitScript GetConnectedUnit()
    {
        if (GameClient.Instance != null && GameClient.Instance.GetLocalPlayerRecord() != null && GameClient.Instance.GetLocalPlayerRecord().unit != null)
        {
            var unitScript = GameClient.Instance.GetLocalPlayerRecord().unit.GetComponent<UnitScript>();
            if (unitScript != null)
            {
                return unitScript;
            }
        }

        return null;
    }

    bool IsVisibleGun()
    {
        var unit = GetConnectedUnit();
        return unit != null && unit.showAimHelperGun;
    }
    
    bool IsVisibleMove()
    {
        var unit = GetConnectedUnit();
        return unit != null && unit.showAimHelperMove;
    }

    /// <summary>
    /// Only the Y axis is stretched, by range over NormalLength: a range of 30 with NormalLength 10
    /// gives (1, 3, 1).
    /// </summary>
    Vector3 ScaleForLength(float length)
    {
        return new Vector3(1, length / NormalLength, 1);
    }

    void LateUpdate()
    {
        var visibleGun = IsVisibleGun();
        
        var connectedUnit = GetConnectedUnit();
        if (connectedUnit == null)
        {
            return;
        }

        float mainLength = connectedUnit.getGunMaxRange(GunGroup.Main, GunGroup.Main, GunGroup.Main);
        float secondaryLength = connectedUnit.getSecondaryRange();
        
        // A range of zero or less hides that root and its end marker even while the gun helper is
        // wanted.
        var visibleMain = visibleGun && mainLength > 0;
        var visibleSecondary = visibleGun && secondaryLength > 0;

        MainRoot.SetActive(visibleMain);
        SecondaryRoot.SetActive(visibleSecondary);

        if (MainEnd != null) { MainEnd.SetActive(visibleMain); }
        if (SecondaryEnd != null) { SecondaryEnd.SetActive(visibleSecondary); }
        
        if (visibleGun)
        {
            transform.position = connectedUnit.transform.position;

            if (mainLength > 0)
            {
                // The gun angle is negated into a rotation about Z; both roots use the same angle,
                // so they always point the same way.
                MainRoot.transform.rotation = Quaternion.Euler(0, 0, -connectedUnit.getLimitedGunRotation());
                MainRoot.transform.localScale = ScaleForLength(mainLength);
                if (MainEnd != null)
                {
                    // The point is taken in the root's scaled local space, so the marker moves out
                    // with the range: with LocalOneEnd (0,1,0), NormalLength 10 and a range of 30,
                    // the local point (0,10,0) lands 30 units along the root's rotated Y axis.
                    MainEnd.transform.position = MainRoot.transform.TransformPoint(LocalOneEnd * NormalLength);
                }
            }
            
            if (secondaryLength > 0)
            {
                SecondaryRoot.transform.rotation = Quaternion.Euler(0, 0, -connectedUnit.getLimitedGunRotation());
                SecondaryRoot.transform.localScale = ScaleForLength(secondaryLength);
                if (SecondaryEnd != null)
                {
                    SecondaryEnd.transform.position = SecondaryRoot.transform.TransformPoint(LocalOneEnd * NormalLength);
                }
            }
        }
    }
}

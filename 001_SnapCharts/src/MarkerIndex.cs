/*
 * Drives a map marker: badges by rank, a mouse collider sized by active state, and a delayed hover
 * that can start a teleport on click. Entering the collider starts a realtime coroutine, and
 * IsHovered becomes true only after the configured delay and only while the game has input
 * control. Leaving the collider or disabling the object stops that coroutine and clears the hover.
 */
using DG.Tweening;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

#pragma warning disable CS0109, CS0108

public class MarkerIndex : MonoBehaviour
{
    public Transform ScaleTransform;
    public Transform FallbackTransform;
    public Transform Pointer;
    public TextMesh Title;
    public TextMesh SubTitle;
    public TextMesh AltTitle;

    public SphereCollider MouseCollider;
    public float MouseColliderRadiusInactive;
    public float MouseColliderRadiusActive;

    public Transform LeftAnchor;
    public Transform RightAnchor;
    public Transform SubAnchor;
    public Transform AltAnchor;

    public Animator Animator;

    public Animator InactiveAnimator;

    public SpriteRenderer ColorableSprite;
    public GameObject ActiveContainer;
    public GameObject InactiveContainer;
    public SpriteRenderer Danger;
    public GameObject FriendIndicator;
    public SpriteRenderer ActiveFriendOverlay;

    public GameObject ActiveFriendHeart;
    public RibbonKit.CircularMeter Progress;

    public SortingGroup Sorting;

    public UIBadges Badges;
    /// <summary>
    /// Last rank applied to the badges, so the badges are rebuilt only when the rank changes.
    /// </summary>
    private int lastRank;

    private Coroutine coroHoverSelectTrigger;

    public bool IsHovered;

    public void Clear()
    {
        if (Badges != null)
        {
            // Resetting to 0 lets the next SetBadgesFromRank call with a nonzero rank rebuild the
            // badges.
            lastRank = 0;
            Badges.ClearNow();
        }
    }

    public void SetBadgesFromRank(int rank)
    {
        if (Badges != null && lastRank != rank)
        {
            lastRank = rank;
            Badges.SetBadgesFromString(SBConfig.Instance.GetRankBadges(rank));
        }
    }

    public void SetActive(bool isActive)
    {
        if (MouseCollider != null)
        {
            // Swapping the radius changes how large the hoverable area is for active and inactive
            // markers.
            MouseCollider.radius = isActive ? MouseColliderRadiusActive : MouseColliderRadiusInactive;
        }
    }

    private float hoverStartTime;
    public float HoverDuration
    {
        // Counted from the most recent hover start, so the value is only meaningful while
        // IsHovered is true.
        get { return Time.realtimeSinceStartup - hoverStartTime; }
    }

    public bool IsPossibleToHover
    {
        // With no input manager, hovering is always allowed.
        get { return InputManager.Instance == null || InputManager.Instance.DoesGameHaveControl(); }
    }

    private void OnMouseEnter()
    {
        // A second enter while the delay is already running does not restart the wait.
        if (coroHoverSelectTrigger == null)
        {
            coroHoverSelectTrigger = StartCoroutine(CoroHoverTrigger());
        }
    }

    private void OnDisable()
    {
        // Disabling the object goes through the same reset as leaving it, so a disabled marker
        // never stays hovered.
        OnMouseExit();
    }

    private void OnMouseExit()
    {
        if (coroHoverSelectTrigger != null)
        {
            StopCoroutine(coroHoverSelectTrigger);
            coroHoverSelectTrigger = null;
        }
        IsHovered = false;
    }

    private void OnMouseDown()
    {
        // A click teleports only after the hover delay has passed and when the player preference
        // enables click-to-teleport.
        if (IsHovered && IsPossibleToHover && GameClient.Instance.Preferences.ClickToTeleportToPlayer)
        {
            InputManager.Instance.TriggerTeleport();
        }
    }

    private IEnumerator CoroHoverTrigger()
    {
        yield return new WaitForSecondsRealtime(Magic.MOUSE_HOVER_DURATION_RADAR_MARKER);
        // The handle is cleared first so a later mouse enter can start a new wait.
        coroHoverSelectTrigger = null;
        if (IsPossibleToHover)
        {
            IsHovered = true;
            hoverStartTime = Time.realtimeSinceStartup;
        }
    }
}

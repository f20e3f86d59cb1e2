/*
 * Slides the inventory panel in from one panel-width to the left on start; Hide slides it back
 * out, then destroys this object.
 */
using UnityEngine;
using DG.Tweening;
using System.Xml.Serialization;
using UnityEngine.UI;

[RequireComponent(typeof(RectTransform))]
public class PlayerHUDInventoryUI : MonoBehaviour
{
    [SerializeField]
    private RectTransform InventoryPanel;

    /// <summary>
    /// Recomputed on each read, relative to the panel's current position.
    /// </summary>
    private Vector2 offscreenPosition => InventoryPanel.anchoredPosition - new Vector2(InventoryPanel.rect.width, 0);

    public void Hide()
    {
        InventoryPanel.DOAnchorPos(offscreenPosition, .2f).SetEase(Ease.InExpo).OnComplete(() => Destroy(gameObject));
    }

    private void Start()
    {
        InventoryPanel.DOAnchorPos(offscreenPosition, .2f).SetEase(Ease.OutExpo).From();
    }
}

using System.Collections.Generic;
using DG.Tweening;
using PathologicalGames;
using UnityEngine;

/// <summary>
/// The inventory notices at the side of the screen (collected, equipped, consumed, purchased,
/// inventory full...): notices queue up and show, newest on top, as long as fewer than
/// MaxVisible are up; each fades out after its lifetime and goes back to the pool. While
/// OnlyShowTypes holds types (a store shows only purchases), notices of other types are dropped.
/// </summary>
public class InventoryNotificationManager : MonoBehaviour
{
    /// <summary>
    /// A notice waiting to be shown.
    /// </summary>
    public class PendingNotification
    {
        public InventoryNotificationType type;
        public InventoryItem item;
        public InventoryItem replacedItem;
        public bool isShowingTier;
        /// <summary>
        /// Shown instead of the item's name.
        /// </summary>
        public string overrideDisplayName;
    }

    public static InventoryNotificationManager Instance { get; private set; }

    public InventoryNotificationScript NotificationPrefab;
    public RectTransform Container;
    public CanvasGroup containerCanvasGroup;
    public string PoolName = "UI";

    public int MaxVisible = 3;
    public int MaxDiffDetail = 3;
    public float NotificationLifetime = 4f;
    public float FullNotificationLifetime = 6f;
    public float FadeOutTime = 0.5f;
    public AnimationCurve FadeOutCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
    public float WhiteFlashTime = 0.3f;
    public AnimationCurve WhiteFlashCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

    /// <summary>
    /// Empty shows every type.
    /// </summary>
    public readonly HashSet<InventoryNotificationType> OnlyShowTypes = new HashSet<InventoryNotificationType>();

    readonly Queue<PendingNotification> pending = new Queue<PendingNotification>();
    readonly List<InventoryNotificationScript> shown = new List<InventoryNotificationScript>();

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void Notify(InventoryNotificationType type, InventoryItem item, InventoryItem replacedItem = null)
    {
        Enqueue(new PendingNotification { type = type, item = item, replacedItem = replacedItem, isShowingTier = true });
    }

    /// <summary>
    /// A purchase of a store product: shown under name, with the item art icon in iconHexColor
    /// when an icon is given.
    /// </summary>
    public void NotifyPurchase(string productId, string icon, string iconHexColor, string name)
    {
        InventoryItem shownItem = null;
        if (!string.IsNullOrEmpty(icon))
        {
            var config = new ItemConfig { id = productId, icon = icon, hexColor = iconHexColor, tier = -1 };
            shownItem = new InventoryItem(default(InventoryId), config, 0);
        }
        Enqueue(new PendingNotification { type = InventoryNotificationType.Purchased, item = shownItem, overrideDisplayName = name });
    }

    /// <summary>
    /// The inventory is full; not repeated while such a notice is up or waiting.
    /// </summary>
    public void NotifyFull()
    {
        foreach (InventoryNotificationScript script in shown)
        {
            if (script.Type == InventoryNotificationType.Full)
            {
                return;
            }
        }
        foreach (PendingNotification notification in pending)
        {
            if (notification.type == InventoryNotificationType.Full)
            {
                return;
            }
        }
        Enqueue(new PendingNotification { type = InventoryNotificationType.Full });
    }

    public float GetNotificationLifetime(InventoryNotificationScript notification)
    {
        return notification.Type == InventoryNotificationType.Full ? FullNotificationLifetime : NotificationLifetime;
    }

    /// <summary>
    /// Called by a notice that has faded out.
    /// </summary>
    public void RemoveNotification(InventoryNotificationScript notification)
    {
        shown.Remove(notification);
        DOTween.Kill(notification.transform);
        PoolManager.Pools[PoolName].Despawn(notification.transform);
    }

    void Enqueue(PendingNotification notification)
    {
        if (OnlyShowTypes.Count > 0 && !OnlyShowTypes.Contains(notification.type))
        {
            return;
        }
        pending.Enqueue(notification);
    }

    void Update()
    {
        while (pending.Count > 0 && shown.Count < MaxVisible)
        {
            Transform spawned = PoolManager.Pools[PoolName].Spawn(NotificationPrefab.transform, Container);
            spawned.SetAsFirstSibling();
            var script = spawned.GetComponent<InventoryNotificationScript>();
            script.Init(pending.Dequeue());
            script.ShowIcon();
            shown.Add(script);
        }
    }
}

/*
 * Builds a small navigation menu when the component starts. Each entry is an item prefab
 * instantiated under this transform and given a localized title, a sprite and an action delegate.
 * Which entries exist depends on PlayerHud state and on the connected server role. Entries are
 * kept in creation order and registered with the focus manager if one is assigned. Clicks find the
 * item on the control or one of its parents and run that item's callback. Select, deselect and
 * cancel go to the focus manager, and cancel falls back to cancelCallback when there is none.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class UGUIChillNavigation : MonoBehaviour, IUICoreEvent {
  // config in unity inspector. this is a stop-gap
  public Sprite inventorySprite;
  public Sprite friendListSprite;
  public Sprite optionsSprite;
  public Sprite teleportNexusSprite;

  public UGUIChillNavigationItem itemPrefab;

  private List<UGUIChillNavigationItem> items;

  public ListFocusManager focusManager;

  public Action cancelCallback;

  void Start() {
    items = new List<UGUIChillNavigationItem>();

    // Inventory
    UGUIChillNavigationItem item;

    // The inventory entry is built only when PlayerHud reports that the friends list is showing.
    if (PlayerHud.Instance.IsFriendsListShowing()) {
      item = Instantiate<UGUIChillNavigationItem>(itemPrefab, transform);
      item.Init(
        TextMachine.GetUI("inventory_title_text"),
        inventorySprite,
        () => {
          PlayerHud.Instance.TryToOpenInventory();
        }
      );

      items.Add(item);


      // focusManager is optional. Without it, items are still created and clickable but are never
      // put into the focus list.
      if (focusManager != null) {
        focusManager.AddItem(item.GetComponent<RectTransform>());
      }
    }

    // The friends list entry is built only when PlayerHud reports that the whole inventory is
    // showing.
    if (PlayerHud.Instance.IsWholeInventoryShowing()) {
      item = Instantiate<UGUIChillNavigationItem>(itemPrefab, transform);
      item.Init(
        TextMachine.GetUI("options_menu_friend_list"),
        friendListSprite,
        () => {
          PlayerHud.Instance.TryToOpenFriendsList();
        }
      );
      items.Add(item);

      if (focusManager != null) {
        focusManager.AddItem(item.GetComponent<RectTransform>());
      }
    }

    // The options entry is always built. Its action calls ShowFriendsList(true) and
    // ShowInventory(true) before forcing the options menu open.
    item = Instantiate<UGUIChillNavigationItem>(itemPrefab, transform);
    item.Init(
      TextMachine.GetUI("options_menu_main"),
      optionsSprite,
      () => {
        PlayerHud.Instance.ShowFriendsList(true);
        PlayerHud.Instance.ShowInventory(true);
        PlayerHud.Instance.ForceShowOptionsMenu();
      }
    );
    items.Add(item);

    if (focusManager != null) {
      focusManager.AddItem(item.GetComponent<RectTransform>());
    }

    // The return-home entry is left out when connected to a Nexus or Tutorial server.
    if (GameClient.Instance.ConnectedServerRole != ServerRole.Nexus && GameClient.Instance.ConnectedServerRole != ServerRole.Tutorial) {
      item = Instantiate<UGUIChillNavigationItem>(itemPrefab, transform);
      item.Init(
        TextMachine.GetUI("options_menu_Return_Home"),
        teleportNexusSprite,
        () => {
          PlayerHud.Instance.ShowFriendsList(true);
          PlayerHud.Instance.ShowInventory(true);

          // Goes through the local player unit when there is one; otherwise asks GameClient to
          // send the player to the Nexus directly.
          if(UnitScript.localPlayerUnitScript != null)
            UnitScript.localPlayerUnitScript.TryReturnHome();
          else
            GameClient.Instance.SendPlayerToNexus();
        }
      );
      items.Add(item);

      if (focusManager != null) {
        focusManager.AddItem(item.GetComponent<RectTransform>());
      }
    }
  }

  /// <summary>
  /// Looks up an item by creation order and returns null when the index is out of range, for
  /// example index 2 when only 2 items exist. items is created in Start, so call this only after
  /// Start has run.
  /// </summary>
  public UGUIChillNavigationItem GetChillItem(int index) {
    if (items.Count > index && index >= 0) {
      return items[index];
    } else {
      return null;
    }
  }

  /// <summary>
  /// A focus manager takes precedence; cancelCallback runs only when no focus manager is assigned.
  /// </summary>
  public void OnCoreCancel(UICoreControl obj, UnityEngine.EventSystems.BaseEventData eventData) {
    if (focusManager != null) {
      focusManager.OnCoreCancel(obj, eventData);
    } else if (cancelCallback != null) {
      cancelCallback();
    }
  }

  public void OnCoreClick(UICoreControl obj, UICoreClickType clickType, UnityEngine.EventSystems.BaseEventData eventData) {
    // The click may come from a child control of the item, so the parents are searched as well.
    UGUIChillNavigationItem chillItem = obj.GetComponent<UGUIChillNavigationItem>();
    if (chillItem == null) {
      chillItem = obj.GetComponentInParent<UGUIChillNavigationItem>();
    }

    if (chillItem != null && chillItem.callbackFunction != null) {
      chillItem.callbackFunction();
    }
  }

  public void OnCoreDeselect(UICoreControl obj, UnityEngine.EventSystems.BaseEventData eventData) {
    if (focusManager != null) {
      focusManager.OnCoreDeselect(obj, eventData);
    }
  }

  public void OnCoreSelect(UICoreControl obj, UnityEngine.EventSystems.BaseEventData eventData) {
    if (focusManager != null) {
      focusManager.OnCoreSelect(obj, eventData);
    }
  }
}

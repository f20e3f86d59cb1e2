/*
 * Lets an inventory slot be dragged only while it holds an item, has a non-negative index and the
 * optional extra callback agrees. It also switches an optional drop highlight on and off.
 */
using System;
using UnityEngine;


public class UICoreInvSlot : MonoBehaviour
{
    public GameObject DropHighlight;
    public Func<bool> AdditionalIsDraggableCallback;

    private void OnEnable()
    {
        var uiCtrl = GetComponent<UICoreControl>();
        UGUIBase uGuiBase = GetComponent<UGUIBase>();
        uiCtrl.IsDraggableCallback = () =>
        {
            // ItemIcon is fetched anew on each check, while the other components are looked up
            // once per enable.
            var itemIconComp = this.GetComponent<ItemIcon>();
            return itemIconComp != null && itemIconComp.Item != null && uGuiBase.Index >= 0 &&
                   (AdditionalIsDraggableCallback == null || AdditionalIsDraggableCallback());
        };
    }

    public bool IsDropHighlighted
    {
        get { return DropHighlight != null && DropHighlight.activeInHierarchy; }
        set
        {
            if (DropHighlight != null)
            {
                DropHighlight.SetActive(value);
            }
        }
    }
}

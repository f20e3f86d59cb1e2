/*
 * A list-focus menu with a public reference to a test left menu.
 */
using UnityEngine;
using UnityEngine.UI;

public class UGUITestMenu : ListFocusManager
{
    public UGUITestLeftMenu LeftMenu;

    public void Init(UGUITestLeftMenu _leftMenu)
    {
    }
}

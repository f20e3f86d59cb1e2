/*
 * An empty UICoreControl subclass that adds no members of its own.
 */
using UnityEngine;

public class UGUIInvButtonBase : UICoreControl {

}

/*
 * Component that only exposes a HelpMenu reference for other code to reach.
 */
using UnityEngine;

public class HelpCanvas : MonoBehaviour
{
    public HelpMenu helpMenu;
}

/*
 * Component exposing its suicide submenu as a scene reference.
 */
using UnityEngine;

public class SuicideCanvas : MonoBehaviour
{
    public SuicideSubmenu suicideSubmenu;    
}

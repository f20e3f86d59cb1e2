/*
 * Two content parents, each paired with a prefab, exposed as scene references.
 */
using UnityEngine;

public class UGUITestLeftMenu : MonoBehaviour
{
    public GameObject Content1;
    public GameObject Prefab1;

    public GameObject Content2;
    public GameObject Prefab2;
}

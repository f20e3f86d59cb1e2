/*
 * Holds an inspector float, verticalFudge defaulting to 0.7, and an empty Start.
 */
using UnityEngine;
using UnityEngine.UI;


public class FixInputCaret : MonoBehaviour
{
    public float verticalFudge = 0.7f;

    void Start()
    {
    }
}

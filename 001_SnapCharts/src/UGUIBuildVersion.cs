/*
 * Writes the build number into the required Text once at Start, replacing {0} in Format.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Text))]
public class UGUIBuildVersion : MonoBehaviour
{
    public string Format = "Client Build {0}";

    void Start()
    {
        Text text = GetComponent<Text>();
        text.text = string.Format(Format, GameVersion.buildNumber());
    }
}

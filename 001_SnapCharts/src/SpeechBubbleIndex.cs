/*
 * Holds references to a speech bubble's background, text, and portrait.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class SpeechBubbleIndex : MonoBehaviour
{
    public RectTransform background;
    public Text text;
	public TextMeshProUGUI tmp;
	public RectTransform PortraitHolder;
}

/*
 * Shows the first part of content, sized by fill and rounded up, in the TextMesh. It refreshes on
 * each inspector edit and each frame, including in edit mode.
 */
using UnityEngine;

[ExecuteInEditMode]
[RequireComponent(typeof(TextMesh))]
public class ScrollText : MonoBehaviour
{
    public string content;
    [Range(0, 1)]
    public float fill;

    private TextMesh textMesh;

    private void UpdateText()
    {
        if (textMesh == null) textMesh = this.GetComponent<TextMesh>();
        textMesh.text = content.Substring(0, Mathf.CeilToInt(content.Length * fill));
    }

    void OnValidate()
    {
        UpdateText();
    }

    void Update()
    {
        UpdateText();
    }
}

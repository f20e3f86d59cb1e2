/*
 * Shows one line of a legal notice, turning each leading space into extra left margin and starting
 * the line with a rich-text position tag.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

#pragma warning disable CS0109, CS0108

public class LegalNoticeBodyUI : MonoBehaviour
{
	public TMP_Text Text;
	public float marginBase;
	public float marginPerLeadingSpace;
	public float indentFirstLine;

	public void Init(string text)
	{
		float margin = marginBase;
		if (string.IsNullOrEmpty(text))
		{
			// An empty line becomes one space, which keeps a visible blank line in the body.
			text = " ";
		}
		else if (text.StartsWith(" "))
		{
			while (text.StartsWith(" "))
			{
				text = text.Substring(1);
				// With marginBase 10 and marginPerLeadingSpace 5, two leading spaces give margin
				// 20 and the text "<pos=indentFirstLine>" plus the rest.
				margin += marginPerLeadingSpace;
			}
			text = "<pos=" + indentFirstLine + ">" + text;
		}

		Vector4 vector4 = Text.margin;
		vector4.x = margin;
		Text.margin = vector4;

		Text.text = text;
	}
}

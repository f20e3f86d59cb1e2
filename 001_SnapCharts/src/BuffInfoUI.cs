using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One buff on the player info panel: its title (with the stack count when it stacks) on the
/// buff's colours, and a bar that empties as the buff runs out.
/// </summary>
public class BuffInfoUI : MonoBehaviour
{
    public Text Title;
    public Image Background;
    public Image Bar;

    BuffInstance buff;

    public void Init(BuffInstance buff, int count)
    {
        this.buff = buff;
        Title.text = count > 1 ? TextMachine.FormatSafeUI("buff_hud_stacked", buff.title, count) : buff.title;
        if (Background != null)
        {
            Background.color = buff.hudColorBackground;
        }
        if (Bar != null)
        {
            Bar.color = buff.hudColorBar;
        }
        UpdateBar();
    }

    void Update()
    {
        UpdateBar();
    }

    /// <summary>
    /// The part of the buff's time still left; a buff without an end keeps a full bar.
    /// </summary>
    void UpdateBar()
    {
        if (Bar == null || buff == null)
        {
            return;
        }
        double total = (buff.endTime - buff.startTime).TotalSeconds;
        double left = (buff.endTime - DateTime.UtcNow).TotalSeconds;
        Bar.fillAmount = total > 0 ? Mathf.Clamp01((float)(left / total)) : 1f;
    }
}

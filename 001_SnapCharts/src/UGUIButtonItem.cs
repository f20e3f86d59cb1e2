/*
 * Button list entry that sets its index and callback through UGUIBase and then fills a title and
 * an optional description.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class UGUIButtonItem : UGUIBase
{
    public Text TitleField;
    public Text DescriptionField;

    private Button _Button;
    
    public Button Button
    {
        get
        {
            // The first Button in the children is cached on first access; a value set from outside
            // takes its place.
            if (null == _Button)
            {
                _Button = base.GetComponentInChildren<Button>();
            }
            return _Button;
        }
        set { _Button = value; }
    }

    public void Setup(int index, string title, string description, Action<UGUIEvent, int> cb = null)
    {
        base.Setup(index, cb);
        this.TitleField.text = title;
        // The description field is optional; the title field is not checked for null.
        if (null != this.DescriptionField) {
            this.DescriptionField.text = description;
        }
    }
}

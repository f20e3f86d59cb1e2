// A line a player types, for tests/Start and the tests that run a client in their process alike.
using UnityEngine.EventSystems;

public static class TypedLine
{
    /// <summary>Types the line into the input field that has the focus if it isn't the chat's (a form's,
    /// a trade's currency), as a player types it, the keys going on to work the form; else opens the
    /// chat unless it is open, types the line and sends it.</summary>
    public static void Type(string line)
    {
        var chat = GameClient.Instance.chatManager;
        var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        var field = selected != null ? selected.GetComponent<UnityEngine.UI.InputField>() : null;
        var textMeshField = selected != null ? selected.GetComponent<TMPro.TMP_InputField>() : null;
        if (field != null && field != chat.inputField)
        {
            field.text = line;
            field.onEndEdit.Invoke(field.text);
        }
        else if (textMeshField != null)
        {
            textMeshField.text = line;
            textMeshField.onEndEdit.Invoke(textMeshField.text);
        }
        else
        {
            if (!chat.chatInputActive)
                chat.Show();
            chat.inputField.text = line;
            chat.ProcessAndDeactivateChatInput();
        }
    }
}

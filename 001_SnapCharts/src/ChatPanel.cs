using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using VeldeNia.Common;

/// <summary>
/// The chat window: the lines of chat, system notices and speech, each in its colour, newest at
/// the bottom. It shows fully when something arrives or the player types, and fades out after a
/// while. ChatManager (the input side) is chatManager.
/// </summary>
public class ChatPanel : MonoBehaviour
{
    public static ChatPanel Instance { get; private set; }

    public ChatManager chatManager;
    public Text ChatText;
    public ScrollRect ScrollRect;
    public CanvasGroup CanvasGroup;

    public int MaxLines = 100;
    public float VisibleSeconds = 8f;
    public float FadeSeconds = 1f;
    [Range(0f, 1f)]
    public float FadedAlpha = 0f;

    class Line
    {
        public DateTime time;
        public string text;
        public Color color;
        public string speaker;
        public int rank;
    }

    readonly List<Line> lines = new List<Line>();
    float visibleUntil;

    void Awake()
    {
        Instance = this;
        // the input side lives with the game's scripts, not in the HUD, so it is found as the client finds it
        if (chatManager == null)
        {
            chatManager = FindObjectOfType<ChatManager>();
        }
    }

    void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void AddText(string text)
    {
        AddText(text, Color.white);
    }

    /// <summary>
    /// Adds a line; a speaker is shown before the text, with the speaker's rank when it is
    /// above 0. A speaker's text is escaped, so players cannot put rich-text tags in it.
    /// </summary>
    public void AddText(string text, Color color, string speaker = null, int rank = 0)
    {
        lines.Add(new Line { time = DateTime.UtcNow, text = text ?? string.Empty, color = color, speaker = speaker, rank = rank });
        if (lines.Count > MaxLines)
        {
            lines.RemoveRange(0, lines.Count - MaxLines);
        }
        Refresh();
        MakeVisible();
        ScrollToBottom();
    }

    /// <summary>
    /// Writes the lines into the text again.
    /// </summary>
    public void Refresh()
    {
        if (ChatText == null)
        {
            return;
        }
        var sb = new StringBuilder();
        foreach (Line line in lines)
        {
            if (sb.Length > 0)
            {
                sb.Append('\n');
            }
            sb.Append("<color=#").Append(HexColorCache.Instance.Get(line.color)).Append('>');
            if (line.speaker != null)
            {
                if (line.rank > 0)
                {
                    sb.Append('[').Append(line.rank).Append("] ");
                }
                sb.Append(line.speaker.EscapeForUnityRichText()).Append(": ").Append(line.text.EscapeForUnityRichText(false));
            }
            else
            {
                sb.Append(line.text);
            }
            sb.Append("</color>");
        }
        ChatText.text = sb.ToString();
    }

    /// <summary>
    /// The chat as plain text, one "[time] speaker: text" line each, for reports.
    /// </summary>
    public string GenerateRawChatHistory()
    {
        var sb = new StringBuilder();
        foreach (Line line in lines)
        {
            sb.Append('[').Append(line.time.ToString("yyyy-MM-dd HH:mm:ss")).Append("] ");
            if (line.speaker != null)
            {
                sb.Append(line.speaker).Append(": ");
            }
            sb.Append(line.text).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Shows the chat fully and starts its fade timer again.
    /// </summary>
    public void MakeVisible()
    {
        visibleUntil = Time.unscaledTime + VisibleSeconds;
        SetAlpha(1f);
    }

    /// <summary>
    /// Called every frame while the player types, so the chat does not fade meanwhile.
    /// </summary>
    public void KeepVisible()
    {
        MakeVisible();
    }

    public void ScrollToBottom()
    {
        if (ScrollRect != null)
        {
            ScrollRect.verticalNormalizedPosition = 0f;
        }
    }

    void Update()
    {
        float sinceHidden = Time.unscaledTime - visibleUntil;
        if (sinceHidden > 0f)
        {
            SetAlpha(Mathf.Lerp(1f, FadedAlpha, FadeSeconds > 0f ? sinceHidden / FadeSeconds : 1f));
        }
    }

    void SetAlpha(float alpha)
    {
        if (CanvasGroup != null)
        {
            CanvasGroup.alpha = alpha;
        }
    }
}

/*
 * Flag values, each a separate power of two, so several combine with |.
 */
using System;

[Flags]
public enum AISpeechFormat
{
    Big = 1,
    HideInChat = 2,
    Dialogue = 4,
    Conversation = 8,
    HideSpeechBubble = 16,
    DialogueBubble = 32,
    OverridePortrait = 64,
    Warning = 128,
}

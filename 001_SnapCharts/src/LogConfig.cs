/*
 * Plain data holder pairing a tag string with an isInChat flag.
 */
using UnityEngine;

public class LogConfig
{
    public string tag;
    public bool isInChat;

    public LogConfig()
    {
    }
}

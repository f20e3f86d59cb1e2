/*
 * Builds conversation data from config documents. The file-level FromDoc fills conversations and
 * characters, indexes the conversations by id, and then calls PostPostParse on each conversation,
 * which passes the finished file on to each of its content items. Each conversation's own FromDoc
 * splits its content into scenes, closing a scene after every item whose DoesInterruptFlow returns
 * true; the text subtype always returns true. Content items are polymorphic:
 * ConversationContentConfig.FromDoc picks the subtype by checking for the keys text, background
 * and character, in that order. The id index is complete before any PostPostParse call runs.
 */
using System;
using System.Collections.Generic;
using DarkConfig;
using VeldeNia.Common;
using UnityEngine;

/*

 A conversation is a series of scenes with content in them.
 Scenes end when a text line prompts for continue.

 
 */


public class ConversationsFileConfig {

    [ConfigMandatory]
    public ConversationConfig[] conversations;

    [ConfigMandatory]
    public Dictionary<string, ConversationCharacterConfig> characters;

    /// <summary>
    /// Maps conversation id to config. It is built in FromDoc rather than read from the document,
    /// so GetConversation needs FromDoc to have run first.
    /// </summary>
    [ConfigIgnore]
    private Dictionary<string, ConversationConfig> conversationDict;

    public static ConversationsFileConfig FromDoc(ConversationsFileConfig existing, DarkConfig.DocNode doc)
    {
        if (existing == null)
        {
            existing = new ConversationsFileConfig();
        }

        // Fields are set on the instance passed in, so a reload fills the same object again.
        ConfigReifier.SetFieldsOnObject(ref existing, doc);

        // A new dictionary on each load drops ids that are gone from a reloaded document. Add
        // throws on a repeated id, so two conversations with the same id make the whole load fail.
        existing.conversationDict = new Dictionary<string, ConversationConfig>();
        foreach (ConversationConfig conv in existing.conversations)
        {
            existing.conversationDict.Add(conv.id, conv);
        }

        // This second pass starts only after every id is in the index, so each PostPostParse can
        // see the whole file.
        foreach (ConversationConfig conv in existing.conversations)
        {
            conv.PostPostParse(existing);
        }

        return existing;
    }

    public ConversationConfig GetConversation(string id)
    {
        // Reads the index that FromDoc built.
        return this.conversationDict.GetDefault(id);
    }

}

public class ConversationConfig {

    /// <summary>
    /// These resource folder prefixes end in a slash, so a name can be appended to them directly.
    /// </summary>
    public static readonly string RES_FOLDER_CHARACTER_ART = "Conversations/Characters/";
    public static readonly string RES_FOLDER_BACKGROUND_IMAGES = "Conversations/BackgroundImages/";
    public static readonly string RES_FOLDER_BACKGROUND_PREFABS = "Conversations/BackgroundPrefabs/";

    [ConfigMandatory]
    public string id;

    public bool clientTriggerable;

    public bool chatPanelVisibleAfterwards;

    [ConfigMandatory]
    public ConversationContentConfig[] content;


    /// <summary>
    /// Filled from content in FromDoc. Each inner list is one scene, and items keep their original
    /// order.
    /// </summary>
    [ConfigIgnore]
    public List<List<ConversationContentConfig>> scenes;

    public static ConversationConfig FromDoc(ConversationConfig existing, DarkConfig.DocNode doc)
    {
        if (existing == null)
        {
            existing = new ConversationConfig();
        }

        ConfigReifier.SetFieldsOnObject(ref existing, doc);

        // Example: content [character, text, background, text, character] becomes the scenes
        // [character, text], [background, text] and [character].
        existing.scenes = new List<List<ConversationContentConfig>>();
        List<ConversationContentConfig> curList = new List<ConversationContentConfig>();
        foreach (ConversationContentConfig content in existing.content)
        {
            curList.Add(content);
            if (content.DoesInterruptFlow())
            {
                existing.scenes.Add(curList);
                curList = new List<ConversationContentConfig>();
            }
        }
        // Items after the last interrupting item still form a final scene. An empty content array
        // gives no scenes.
        if (curList.Count > 0)
        {
            existing.scenes.Add(curList);
        }

        if (existing.clientTriggerable)
        {
        }

        return existing;
    }

    /// <summary>
    /// Called by the file-level FromDoc once all conversations are indexed. It forwards the call to
    /// each content item in order.
    /// </summary>
    public void PostPostParse(ConversationsFileConfig conversationsFile)
    {
        foreach (ConversationContentConfig content in this.content)
        {
            content.PostPostParse(conversationsFile);
        }
    }

}

public abstract class ConversationContentConfig
{
    public static ConversationContentConfig FromDoc(ConversationContentConfig existing, DarkConfig.DocNode doc)
    {
        // Picks the subtype from the first key present among text, background and character. A
        // node that has both text and character becomes a text item.
        if (!TypeParseSubType<ConversationContentTextConfig>(ref existing, doc, "text") &&
            !TypeParseSubType<ConversationContentBackgroundConfig>(ref existing, doc, "background") &&
            !TypeParseSubType<ConversationContentCharacterConfig>(ref existing, doc, "character"))
        {
            // A node with none of the three keys stops the load and reports where the node came
            // from.
            throw new Exception("Cannot parse conversation content " + doc.SourceInformation);
        }

        // PostParse runs on whichever subtype was built, after its fields are set.
        existing.PostParse(doc);
        
        return existing;
    }
    
    protected ConversationContentConfig()
    {

    }

    /// <summary>
    /// Reuses the existing instance only if it is already a T. Otherwise a new T replaces it
    /// through the ref parameter, so a reload that changes an item's kind gets a fresh object.
    /// </summary>
    private static bool TypeParseSubType<T>(ref ConversationContentConfig existing, DarkConfig.DocNode doc, string key) where T : ConversationContentConfig, new()
    {
        if (doc.ContainsKey(key))
        {
            T t = existing as T;
            if (t == null)
            {
                t = new T();
                existing = t;
            }
            // t and existing are now the same object, so fields set here show through existing.
            ConfigReifier.SetFieldsOnObject(ref t, doc);

            return true;
        }

        return false;
    }

    protected virtual void PostParse(DarkConfig.DocNode doc)
    {

    }

    public virtual void PostPostParse(ConversationsFileConfig conversationsFile)
    {

    }

    /// <summary>
    /// By default an item does not end a scene; only subtypes that override this can.
    /// </summary>
    public virtual bool DoesInterruptFlow()
    {
        return false;
    }
}

public class ConversationContentTextConfig : ConversationContentConfig
{
    [ConfigMandatory]
    public string text;

    public string continueLabel;


    /// <summary>
    /// Every text line closes the current scene in ConversationConfig.FromDoc.
    /// </summary>
    public override bool DoesInterruptFlow()
    {
        return true;
    }


    public override string ToString()
    {
        // Shows both the raw text value and what TextMachine.GetConversationText returns for it.
        return string.Format("Text({0}, {1})", text, TextMachine.GetConversationText(text));
    }
}

public class ConversationContentBackgroundConfig : ConversationContentConfig
{

    [ConfigMandatory]
    public ConversationContentBackgroundType background;

    /// <summary>
    /// Null when not configured, which keeps "no colour" apart from every real colour.
    /// </summary>
    public Color? color;

    public string image;

    public ConversationContentBackgroundImageSize imageSize = ConversationContentBackgroundImageSize.Envelope;

    public string prefab;

    public Vector2 scale = new Vector2(1, 1);

    public Vector2 offset = new Vector2(0, 0);

    protected override void PostParse(DarkConfig.DocNode doc)
    {
        switch (background)
        {
            case ConversationContentBackgroundType.None:
                break;
            case ConversationContentBackgroundType.Color:
                break;
            case ConversationContentBackgroundType.Image:
                break;
            case ConversationContentBackgroundType.Prefab:
                break;
            case ConversationContentBackgroundType.Complex:
                break;
            default:
                break;
        }

    }

    public override string ToString()
    {
        return string.Format("Background({0})", background);
    }
}

public class ConversationContentCharacterConfig : ConversationContentConfig
{

    [ConfigMandatory]
    public string character;

    public ConversationContentCharacterPosition position;

    public string pose = "default";

    public override void PostPostParse(ConversationsFileConfig conversationsFile)
    {

    }

    public override string ToString()
    {
        return string.Format("Character({0}, {1}, {2})", character, pose, position);
    }

}

/// <summary>
/// FromDoc only copies the fields from the document and does no further checks.
/// </summary>
public class ConversationCharacterConfig
{

    [ConfigMandatory]
    public Dictionary<string, string> art;

    public static ConversationCharacterConfig FromDoc(ConversationCharacterConfig existing, DarkConfig.DocNode doc)
    {
        if (existing == null)
        {
            existing = new ConversationCharacterConfig();
        }

        ConfigReifier.SetFieldsOnObject(ref existing, doc);


        return existing;
    }

}

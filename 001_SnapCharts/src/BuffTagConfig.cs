/*
 * Defines a buff tag with a mandatory id, a mandatory list of buff ids and a stack count. FromDoc
 * fills a given instance, or a new one when it is null, from config.
 */
using UnityEngine;
using DarkConfig;

public class BuffTagConfig
{
    [ConfigMandatory]
    public string id;
    public int stacks;
    [ConfigMandatory]
    public string[] buffs;

    public static BuffTagConfig FromDoc(BuffTagConfig existing, DocNode doc)
    {
        if(existing == null)
        {
            existing = new BuffTagConfig();
        }

        ConfigReifier.SetFieldsOnObject(ref existing, doc);

        return existing;
    }
}

/*
 * Replaces banned words in chat text when the player's chat filter preference is on. Replacement
 * sets are read from the banned_words config on first use, and each banned entry is compiled as a
 * case-insensitive regular expression.
 */
using System.Text.RegularExpressions;
using DarkConfig;
using VeldeNia.Common;
using UnityEngine;

// Used to censor chat
public static class TextCensor
{
    public class ReplacementList
    {
        public string[] banned;
        public string[] replacements;
        [ConfigIgnore]
        public Regex[] bannedRegex;
    }

    static ReplacementList[] replacementSets;

    public static string SanitizeString( string rawString )
    {
        if ( !GameClient.Instance.Preferences.FilterChat )
        {
            return rawString;
        }

        if ( replacementSets == null )
        {
            Load();
        }

        // One seed per input string picks the replacement, so within a set every banned pattern
        // gets the same replacement; e.g. seed 7 with 3 replacements uses index 1.
        int seed = rawString.GetHashCode();
        if ( seed < 0 )
        {
            seed *= -1;
        }

        string res = rawString;

        foreach ( var replacementSet in replacementSets )
        {
            // Sets with no banned entries or no replacements are skipped, which also keeps the
            // modulo from dividing by zero.
            if ( replacementSet.replacements.Length > 0 && replacementSet.banned.Length > 0 )
            {
                foreach ( var bannedWord in replacementSet.bannedRegex )
                {
                    string replacement = replacementSet.replacements[ seed % replacementSet.replacements.Length ];
                    res = bannedWord.Replace( res, replacement );
                }
            }
        }

        return res;
    }

    private static void Load()
    {
        DarkConfig.ConfigReifier.Reify( ref replacementSets, DarkConfig.Config.Load( "banned_words" ) );

        foreach ( var replacementSet in replacementSets )
        {
            replacementSet.bannedRegex = new Regex[ replacementSet.banned.Length ];
            for ( int i = 0; i < replacementSet.banned.Length; ++i )
            {
                var bannedWord = replacementSet.banned[ i ];
                replacementSet.bannedRegex[ i ] = new Regex( bannedWord, RegexOptions.IgnoreCase );
            }
        }
    }
}

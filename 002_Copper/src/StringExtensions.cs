using System.Text;
using UnityEngine;

public static class StringExtensions {

    /// Escapes the string (replacing < and > with full width equivalents) and removes newlines if desired (it is by default).
    public static string EscapeForUnityRichText(this string self, bool remove_newlines=true) {
        var sb = new StringBuilder(self);

        // Cannot have < or > characters in rich text
        sb.Replace('<', '＜');
        sb.Replace('>', '＞');

        // Cannot have new lines
        // Replacing with space is just a decision.  Can replace with "" to remove spaces altogether
        if (remove_newlines) {
            // Both two-character line breaks are replaced before the single characters, so each
            // pair becomes one space, not two.
            sb.Replace("\n\r", " ");
            sb.Replace("\r\n", " ");
            sb.Replace('\n', ' ');
            sb.Replace('\r', ' ');
            sb.Replace('\t', ' ');

			sb.Replace((char)0x0085, ' '); // NEL (Next Line)
			sb.Replace((char)0x000B, ' '); // VT (Vertical Tab)
			sb.Replace((char)0x000C, ' '); // FF (Form Feed)
			sb.Replace((char)0x2028, ' '); // LS (Line Separator)
			sb.Replace((char)0x2029, ' '); // PS (Paragraph Separator)
		}

        return sb.ToString();
    }

    // case insensitive
    public static bool MatchesFuzzy(this string self, string match) {
        if (self == null) {
            return false;
        }

        if (match == null) {
            return false;
        }

        if (self.ToLower().Contains(match.ToLower())) {
            return true;
        }

        return false;
    }
}

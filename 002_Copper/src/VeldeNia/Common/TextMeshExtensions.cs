/*
 * Measures a TextMesh's width as the widest line's summed glyph advances, scaled by characterSize
 * and 0.1; for example, advances of 10, 10 then 10, 10, 10 give 30 × characterSize × 0.1.
 */
using UnityEngine;

namespace VeldeNia.Common {

public static class TextMeshExtensions {
    public static float CalculateWidth(this TextMesh self) {
        float maxLength = 0;
        float preNewLineLength = 0;
        foreach(var character in self.text) {
            if (character == '\n') {
                maxLength = Mathf.Max(preNewLineLength, maxLength);
                preNewLineLength = 0;
                continue;
            }
            CharacterInfo ci;
            if (self.font.GetCharacterInfo(character, out ci, self.fontSize, self.fontStyle)) {
                preNewLineLength += ci.advance;
            }
        }

        // The last line has no trailing newline, so it is compared here.
        maxLength = Mathf.Max(preNewLineLength, maxLength);

        return maxLength * self.characterSize * 0.1f;
    }
}

}

using System;

public class LegalNotice
{
    public string id;
    public DateTime dateAdded;
    public DateTime dateModified;
    public bool requireAcceptance = true;
}

public class LegalNoticeAcceptance
{
    public DateTime timestamp;
    public int textHash;
    public string locale;
    public string buildVersion;
    public string buildCommit;

    public static LegalNoticeAcceptance AcceptNotice(string id)
    {
        // Build together all text in use on the page.
        // This hash may be used later to determine whether the user needs to see
        // the new notice again because text has meaningfully changed.
        var combinedText = TextMachine.GetLegalTitle(id) + "\n|||\n" + TextMachine.GetLegalBody(id);
        // Checkbox labels are read from index 0 until the first null, so numbering must be
        // contiguous. A gap hides every later label from the hash.
        int i = 0;
        while (true)
        {
            var checkbox = TextMachine.GetLegalCheckboxLabel(id, i);
            if (checkbox == null)
            {
                break;
            }

            combinedText += "\n|||\n" + checkbox;
            ++i;
        }

        // The hash comes from string.GetHashCode, so it is only comparable with hashes from the
        // same runtime's string hashing. The timestamp is UTC.
        return new LegalNoticeAcceptance
        {
            timestamp = DateTime.UtcNow,
            textHash = combinedText.GetHashCode(),
            locale = TextMachine.CurrentLocale.id,
            buildVersion = GameVersion.buildNumber(),
            buildCommit = GameVersion.commitHash()
        };
    }
}

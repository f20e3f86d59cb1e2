using System.Collections.Generic;

/// <summary>
/// The plane class unlocks, read from the "unlocks" config document.
/// </summary>
public class ClassUnlocks
{
    public ClassUnlock[] unlocks = new ClassUnlock[0];

    /// <summary>The unlocks of that class, in document order.</summary>
    public List<ClassUnlock> GetUnlocksForClass(string planeClass)
    {
        var result = new List<ClassUnlock>();
        foreach (var unlock in unlocks)
        {
            if (unlock.classToUnlock == planeClass)
                result.Add(unlock);
        }
        return result;
    }
}

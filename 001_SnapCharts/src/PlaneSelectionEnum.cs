/// <summary>
/// Six selection states numbered 0 to 5; None is the default zero value.
/// </summary>
public enum PlaneSelectionEnum
{
    None,
    FetchingSlots,
    ShowingSlots,
    ShowingClasses,
    ShowingVariants,
    RequestingCharacter
}

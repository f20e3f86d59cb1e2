namespace VeldeNia.Common
{
    /// <summary>
    /// Tags for Jot.Msg, switched on like any other tag with Jot.SetMsgEnabled.
    /// </summary>
    public static class JotCategory
    {
        public const string inv = "inv";
    }
}

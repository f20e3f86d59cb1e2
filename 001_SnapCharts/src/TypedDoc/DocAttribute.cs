using System;

namespace TypedDoc
{
    /// <summary>
    /// A line of documentation for a member, such as the name and meaning of a value that an
    /// inspector or console shows. Several may stand on one member.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public class DocAttribute : Attribute
    {
        public readonly string Text;

        public DocAttribute(string text)
        {
            Text = text;
        }
    }
}

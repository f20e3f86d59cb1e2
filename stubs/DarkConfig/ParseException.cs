// Stand-in for DarkConfig.ParseException: a document that doesn't fit what is read from it.
using System;

namespace DarkConfig
{
    public class ParseException : Exception
    {
        public ParseException(string message, Exception inner) : base(message, inner) { }
    }
}

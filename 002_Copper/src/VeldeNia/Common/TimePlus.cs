/*
 * Converts config document strings into DateTime and TimeSpan values, parsing dates with the
 * invariant culture.
 */
using System;
using System.Globalization;
using DarkConfig;

namespace VeldeNia.Common
{
    // Adds DateTime and TimeSpan BxcDocProvider
    public static class TimePlus
    {
        public static object DateTimeFromDoc(object existing, DocNode doc)
        {
            return DateTime.Parse(doc.StringValue, CultureInfo.InvariantCulture);
        }

        public static object TimeSpanFromDoc(object existing, DocNode doc)
        {
            TimeSpan r;
            bool ok = TimeSpan.TryParse(doc.StringValue, out r);
            // When parsing fails, TryParse leaves r as TimeSpan.Zero, and that is returned.
            return r;
        }
    }
}

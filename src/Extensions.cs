using System;

namespace Pha_Mac
{
    public static class Extensions
    {
        /// <summary>The translation of a user-visible string; the program ships in one language, so it is the string itself.</summary>
        public static string tr(this string s)
        {
            return s;
        }

        public static bool EqualsNoCase(this string s, string other)
        {
            return string.Equals(s, other, StringComparison.OrdinalIgnoreCase);
        }
    }
}

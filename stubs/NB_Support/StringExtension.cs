// Stand-in for the NB_Support library, which is not in the repository: a small working
// replacement of the one member that MainWindow calls.
using System;

namespace NB_Support
{
    public static class StringExtension
    {
        /// <summary>
        /// Index of the first occurrence of value in source, ignoring case (ordinal), or -1.
        /// </summary>
        public static int IgnoreCaseIndexOf(this string source, string value)
        {
            return source.IndexOf(value, StringComparison.OrdinalIgnoreCase);
        }
    }
}

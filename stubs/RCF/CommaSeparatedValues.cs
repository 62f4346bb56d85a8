// Stand-in for the maker's RCF library (not served by any registry): comma-separated lists.
using System;

namespace RCF
{
    public static class CommaSeparatedValues
    {
        public static string[] Split(string list)
        {
            return list.Split(',');
        }

        public static bool Contains(string list, string item)
        {
            return Array.IndexOf(Split(list), item) >= 0;
        }

        /// <summary>
        /// The number of items, not counting the empty one after a trailing comma: "" gives 0,
        /// "a" 1, "a,b" and "a,b," 2, "a,,b" 3.
        /// </summary>
        public static int Count(string list)
        {
            if (list.Length == 0) return 0;
            int count = list.Split(',').Length;
            return list.EndsWith(",") ? count - 1 : count;
        }
    }
}

// Replacement for the maker's ServerUtility library, which can't be had: stands in for its Windows calls.
using System;

namespace ServerUtility
{
    public static class PInvoker
    {
        public static void SetConsoleTitle(string title)
        {
            Console.Title = title;
        }
    }
}

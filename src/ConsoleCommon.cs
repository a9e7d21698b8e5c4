/*
 * Writes each progress message as one line to standard output.
 */
using System;

namespace CSharptoCPlus
{
    internal static class ConsoleCommon
    {
        public static void ConsoleProgressMessage(string message)
        {
            Console.WriteLine(message);
        }
    }
}

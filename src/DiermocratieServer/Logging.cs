/*
 * Writes timestamped lines to the console, with Debug as the common path and Error adding a prefix
 * and red colour.
 */
using System;

namespace DiermocratieServer
{
    // Helper class for logging messages to stdout with timestamps
    public class Logging
    {
        private static readonly object CONSOLE_LOCK = new object();

        public static void Debug(string txt, ConsoleColor color)
        {
            // The colour change and the write share one lock so concurrent callers cannot print in
            // another caller's colour; the colour stays set afterwards.
            lock (CONSOLE_LOCK)
            {
                Console.ForegroundColor = color;
                Console.WriteLine($"[{DateTime.Now.ToLongTimeString()}] {txt}");
            }
        }

        public static void Debug(string txt)
        {
            Debug(txt, ConsoleColor.Gray);
        }

        public static void Error(string txt)
        {
            Debug($"ERROR - {txt}", ConsoleColor.Red);
        }
    }
}

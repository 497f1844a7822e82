/*
 * Writes progress lines to standard output, prefixed with their percentage in brackets, and writes
 * fatal errors and exception messages to standard error with their own prefixes.
 */
using System;

namespace GenericUnits.Utils
{
    public static class OutputFormatter
    {
        public static void OutputProgressIndication(string message, int progress)
        {
            Console.WriteLine("[" + progress + "] " + message);
        }

        public static void OutputFatalError(string message)
        {
            Console.Error.WriteLine("Fatal error: " + message);
        }

        public static void OutputException(Exception e)
        {
            Console.Error.WriteLine("Error: " + e.Message);
        }
    }
}

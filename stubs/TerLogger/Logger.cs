// Stand-in for the maker's logging library TerLogger, which no registry serves. It holds only what
// JalmeVan calls: each call writes one line with its level to standard error.
using System;

namespace TerLogger
{
    public static class Logger
    {
        public static void Info(string message)
        {
            Console.Error.WriteLine("INFO " + message);
        }

        public static void Error(string message, Exception exception)
        {
            Console.Error.WriteLine("ERROR " + message + " " + exception.GetType().FullName + ": " + exception.Message);
        }
    }
}

using System;

namespace UniLib.Logger
{
    /// <summary>
    /// Writes each message as one timestamped line to standard error.
    /// </summary>
    public static class Log
    {
        public static void Error(string message)
        {
            Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} ERROR {message}");
        }

        public static void Error(Exception exp)
        {
            Error(exp.ToString());
        }
    }
}

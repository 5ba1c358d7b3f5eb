/*
 * Writes one line to standard error, which ProgramLogger can mirror.
 */
using System;

namespace PeltaZo.BosMon.Webserver.Utils
{
    internal static class Helper
    {
        public static void WriteError(string message)
        {
            Console.Error.WriteLine(message);
        }
    }
}

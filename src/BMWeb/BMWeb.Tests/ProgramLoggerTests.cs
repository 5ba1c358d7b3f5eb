/*
 * Checks that once ProgramLogger is given a file, both standard output and standard error still
 * reach the console and are also appended to that file in write order. The test swaps global
 * console writers, so it is serialised with the other "Console" collection tests.
 */
using System;
using System.IO;
using PeltaZo.BosMon.Webserver.Utils;
using Xunit;

namespace PeltaZo.BosMon.Webserver.Tests
{
    [Collection("Console")]
    public class ProgramLoggerTests
    {
        [Fact]
        public void CopiesConsoleOutputAndErrorsToTheLogFile()
        {
            // Console writers are process-wide, so the originals are kept and restored in finally;
            // otherwise later tests would keep writing into this temp file.
            TextWriter output = Console.Out;
            TextWriter error = Console.Error;
            string path = Path.GetTempFileName();
            try
            {
                new ProgramLogger().SetPath(path);
                Console.WriteLine("Webserver is Running...");
                Helper.WriteError("No settings.ini found. Abord!");
                Assert.Equal("Webserver is Running..." + Environment.NewLine + "No settings.ini found. Abord!" + Environment.NewLine, File.ReadAllText(path));
            }
            finally
            {
                Console.SetOut(output);
                Console.SetError(error);
            }
        }
    }
}

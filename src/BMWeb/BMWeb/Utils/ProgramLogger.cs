/*
 * Tees every write to a console writer and to a shared log file. SetPath opens the file for
 * appending with AutoFlush, wraps it as a synchronized writer, and installs this instance as
 * Console.Out. It also installs a second instance that wraps the original Console.Error around the
 * same file, so both streams interleave in one log. Writes before SetPath fail, since the file is
 * still null.
 */
using System;
using System.IO;
using System.Text;

namespace PeltaZo.BosMon.Webserver.Utils
{
    internal class ProgramLogger : TextWriter
    {
        private readonly TextWriter console;
        private TextWriter file;

        public ProgramLogger() : this(Console.Out, null)
        {
        }

        private ProgramLogger(TextWriter console, TextWriter file)
        {
            this.console = console;
            this.file = file;
        }

        public override Encoding Encoding
        {
            get { return console.Encoding; }
        }

        public void SetPath(string path)
        {
            file = TextWriter.Synchronized(new StreamWriter(path, true) { AutoFlush = true });
            Console.SetOut(this);
            // Console.Error is read before being replaced, so the new logger wraps the original
            // error stream.
            Console.SetError(new ProgramLogger(Console.Error, file));
        }

        public override void Write(char value)
        {
            console.Write(value);
            file.Write(value);
        }

        public override void Write(string value)
        {
            console.Write(value);
            file.Write(value);
        }
    }
}

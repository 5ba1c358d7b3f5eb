/*
 * Sets the two config directories, checks that a settings config is found, and stops with an error
 * if it is not. It then sets the log path and starts the web server with the server section.
 */
using System;

namespace PeltaZo.BosMon.Webserver
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            Utils.ProgramLogger logger = new Utils.ProgramLogger();
            Utils.InIReader.SetSearchPath(new System.Collections.Generic.List<string> { "/etc/bmweb", System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "bmweb") });

            if (!Utils.InIReader.ConfigExist("settings"))
            {
                Utils.Helper.WriteError("No settings.ini found. Abord!");
                return;
            }
            logger.SetPath(Utils.InIReader.GetInstance("settings").GetValue("logging", "path"));

            new XMLWebserver(Utils.InIReader.GetInstance("settings").GetSection("server"));

            // The server runs only on thread-pool threads, which are background threads, so this
            // loop keeps the process alive.
            while (true)
            {
                System.Threading.Thread.Sleep(1000 * 1);
            }
        }
    }
}

/*
 * Parses INI files into section-to-key-to-value maps and caches one parsed reader per name. Files
 * are found by name across a static, ordered search path. SetSearchPath must run before the first
 * GetInstance for a name, because cached readers are never re-read.
 */
using System.Collections.Generic;
using System.IO;

namespace PeltaZo.BosMon.Webserver.Utils
{
    internal class InIReader
    {
        private static List<string> searchPath = new List<string>();
        private static readonly Dictionary<string, InIReader> instances = new Dictionary<string, InIReader>();
        private readonly Dictionary<string, Dictionary<string, string>> sections = new Dictionary<string, Dictionary<string, string>>();

        private InIReader(string file)
        {
            Dictionary<string, string> section = null;
            // Lines are trimmed first. A "[name]" line starts a new map, replacing any earlier
            // section of that name. A key line splits at the first '=', so "auth_pass=pa=ss" gives
            // "pa=ss", and later duplicate keys overwrite earlier ones. Lines before any section,
            // without '=', or starting with '=' are skipped.
            foreach (string line in File.ReadAllLines(file))
            {
                string l = line.Trim();
                int eq = l.IndexOf('=');
                if (l.StartsWith("[") && l.EndsWith("]"))
                {
                    section = new Dictionary<string, string>();
                    sections[l.Substring(1, l.Length - 2).Trim()] = section;
                }
                else if (section != null && eq > 0)
                {
                    section[l.Substring(0, eq).Trim()] = l.Substring(eq + 1).Trim();
                }
            }
        }

        public static void SetSearchPath(List<string> paths)
        {
            searchPath = paths;
        }

        public static bool ConfigExist(string name)
        {
            return FindFile(name) != null;
        }

        public static InIReader GetInstance(string name)
        {
            lock (instances)
            {
                if (!instances.ContainsKey(name))
                {
                    // When no file is found, FindFile returns null and File.ReadAllLines throws,
                    // so nothing is cached for that name.
                    instances.Add(name, new InIReader(FindFile(name)));
                }
                return instances[name];
            }
        }

        public string GetValue(string section, string key)
        {
            // A missing section or key throws KeyNotFoundException rather than returning null.
            return sections[section][key];
        }

        public Dictionary<string, string> GetSection(string section)
        {
            return sections[section];
        }

        private static string FindFile(string name)
        {
            // Directories are tried in list order, and the first one holding name + ".ini" wins.
            foreach (string path in searchPath)
            {
                string file = Path.Combine(path, name + ".ini");
                if (File.Exists(file))
                {
                    return file;
                }
            }
            return null;
        }
    }
}

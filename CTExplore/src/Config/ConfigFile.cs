/*
 * Saves a config object as text, one Name=Value line per public property, and loads it back by
 * reflection, using the invariant culture both ways so numbers read the same in every locale.
 * ReadConfig starts from a new T and overwrites only the properties named in the file, so a
 * missing file or a missing line leaves the default value.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace CTExplore.Config
{
    /// <summary>
    /// Reads and writes a config as plain text, one "Name=Value" line per property that has a value
    /// </summary>
    static class ConfigFile
    {
        public static T ReadConfig<T>(string path) where T : IConfigFormat, new()
        {
            T config = new T();
            if (!File.Exists(path))
            {
                return config;
            }

            foreach (string line in File.ReadAllLines(path))
            {
                int split = line.IndexOf('=');
                // Only the first '=' splits the line, so "A=b=c" sets A to "b=c". Lines with no
                // '=', or starting with one, are skipped, as are unknown or read-only names; a
                // value that cannot be converted throws.
                PropertyInfo property = split > 0 ? typeof(T).GetProperty(line.Substring(0, split)) : null;
                if (property != null && property.CanWrite)
                {
                    property.SetValue(config, Convert.ChangeType(line.Substring(split + 1), property.PropertyType, CultureInfo.InvariantCulture));
                }
            }
            return config;
        }

        public static void WriteConfig(string path, IConfigFormat config)
        {
            // Properties whose value is null are left out, so on reading they keep whatever the
            // new object sets.
            File.WriteAllLines(path, config.GetType().GetProperties()
                .Where(p => p.CanRead && p.GetValue(config) != null)
                .Select(p => string.Format(CultureInfo.InvariantCulture, "{0}={1}", p.Name, p.GetValue(config))));
        }
    }
}

/*
 * Looks up one value in an INI file by section and key, rereading the whole file on every call;
 * the first match wins, and no match gives an empty string.
 */
using System;
using System.IO;

namespace CaldeDor
{
    /// <summary>
    /// Reads values from an INI file: [section] headers and key=value lines.
    /// </summary>
    public class IniFile
    {
        string path;

        public IniFile(string INIPath)
        {
            path = INIPath;
        }

        public string IniReadValue(string Section, string Key)
        {
            string section = null;
            // Lines before the first header have a null section, so they match only when Section
            // is null.
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (string.Equals(section, Section, StringComparison.OrdinalIgnoreCase) && line.IndexOf('=') > 0)
                {
                    // Only the first '=' splits, so "k = a=b" yields "a=b".
                    string[] pair = line.Split(new char[] { '=' }, 2);
                    if (string.Equals(pair[0].Trim(), Key, StringComparison.OrdinalIgnoreCase))
                        return pair[1].Trim();
                }
            }
            return string.Empty;
        }
    }
}

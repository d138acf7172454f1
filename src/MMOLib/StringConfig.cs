/*
 * Loads the whole string table when the shared instance is first used, then looks values up by
 * key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Network;

namespace Common.ClassLib
{
    // The string table, read from StringConfig.txt beside the program: one "key=text" a line.
    public class StringConfig : CoreInstance<StringConfig>
    {
        private Dictionary<string, string> strings = new Dictionary<string, string>();

        public StringConfig()
        {
            foreach (string line in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "StringConfig.txt")))
            {
                // Splitting at the first '=' keeps any later '=' inside the text, and a repeated
                // key overwrites the earlier entry.
                string[] pair = line.Split('=', 2);
                strings[pair[0]] = pair[1];
            }
        }

        public string GetString(string key)
        {
            // An unknown key throws KeyNotFoundException.
            return strings[key];
        }
    }
}

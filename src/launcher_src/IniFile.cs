using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PrilaTix
{
    internal sealed class IniFile
    {
        private readonly List<string> _lines;

        private IniFile(List<string> lines)
        {
            _lines = lines;
        }

        public static IniFile Load(string path)
        {
            return new IniFile(File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>());
        }

        public string Get(string section, string key, string fallback)
        {
            int sectionEnd;
            int index = Find(section, key, out sectionEnd);
            return index < 0 ? fallback : _lines[index].Substring(_lines[index].IndexOf('=') + 1).Trim();
        }

        public void Set(string section, string key, string value)
        {
            int sectionEnd;
            int index = Find(section, key, out sectionEnd);
            string line = key + "=" + value;
            if (index >= 0)
            {
                _lines[index] = line;
            }
            else if (sectionEnd >= 0)
            {
                _lines.Insert(sectionEnd, line);
            }
            else
            {
                _lines.Add("[" + section + "]");
                _lines.Add(line);
            }
        }

        public void Save(string path)
        {
            File.WriteAllLines(path, _lines);
        }

        private int Find(string section, string key, out int sectionEnd)
        {
            sectionEnd = -1;
            bool inSection = false;
            for (int i = 0; i < _lines.Count; i++)
            {
                string line = _lines[i].Trim();
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    if (inSection)
                    {
                        sectionEnd = i + 1;
                    }
                    continue;
                }
                if (!inSection || line.Length == 0)
                {
                    continue;
                }

                sectionEnd = i + 1;
                int equals = line.IndexOf('=');
                if (equals > 0 && string.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}

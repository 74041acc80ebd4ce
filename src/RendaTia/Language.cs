/*
 * Looks up interface text by key in Language.<UI culture name>.txt beside the executable, falling
 * back to defaultValue when the file or key is missing.
 */
using System;
using System.Globalization;
using System.IO;

namespace RendaTia
{
    //界面文字：程序目录下 Language.<区域名>.txt，每行 key=value
    public class Language
    {
        public static string GetString(string key, string defaultValue)
        {
            string languageFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "Language." + CultureInfo.CurrentUICulture.Name + ".txt");
            if (File.Exists(languageFile))
            {
                // The file is reread on each call, and the first line whose trimmed key matches
                // wins.
                foreach (string line in File.ReadAllLines(languageFile))
                {
                    int index = line.IndexOf('=');
                    if (index > 0 && line.Substring(0, index).Trim() == key)
                    {
                        return line.Substring(index + 1).Trim();
                    }
                }
            }
            return defaultValue;
        }
    }
}

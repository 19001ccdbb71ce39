using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace Bradevex
{
    // The program's text in the current language. The English text is the key, so English needs
    // no data file; each other language is an embedded "Bradevex.lang.<code>.txt".
    static class L
    {
        public static readonly string[] Supported = { "en", "de", "fr" };
        // Same order as Supported: each language's own name, and its English name, which T turns
        // into the name in the current language.
        private static readonly string[] Own = { "English", "Deutsch", "Français" };
        private static readonly string[] InEnglish = { "English", "German", "French" };

        // Until Init runs, everything reads as English.
        private static Dictionary<string, string> strings = new Dictionary<string, string>();

        public static string Code { get; private set; } = "en";

        /// <summary>
        /// The code given, else the stored choice, else Windows' UI language, else English; only
        /// supported codes count at each step.
        /// </summary>
        public static void Init(string code)
        {
            string pick = Known(code) ?? Known(Stored()) ?? Known(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) ?? "en";
            Dictionary<string, string> map = new Dictionary<string, string>();
            if (pick != "en")
            {
                using (Stream s = typeof(L).Assembly.GetManifestResourceStream("Bradevex.lang." + pick + ".txt"))
                using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                {
                    string line;
                    while ((line = r.ReadLine()) != null)
                    {
                        // Lines are "English<TAB>translation"; blank lines and # comments have no tab.
                        int tab = line.IndexOf('\t');
                        if (tab < 0 || line[0] == '#') continue;
                        map[Unescape(line.Substring(0, tab))] = Unescape(line.Substring(tab + 1));
                    }
                }
            }
            // Swapped in whole, so a reader never sees a half-loaded table.
            strings = map;
            Code = pick;
        }

        public static string T(string text)
        {
            string t;
            return strings.TryGetValue(text, out t) ? t : text;
        }

        public static string F(string format, params object[] args)
        {
            return string.Format(T(format), args);
        }

        public static string OwnName(string code)
        {
            return Own[Array.IndexOf(Supported, code)];
        }

        public static string NameHere(string code)
        {
            return T(InEnglish[Array.IndexOf(Supported, code)]);
        }

        private static string Known(string code)
        {
            return code != null && Array.IndexOf(Supported, code) >= 0 ? code : null;
        }

        // The choice MainForm.PickLanguage stores.
        private static string Stored()
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Bradevex"))
                return k == null ? null : k.GetValue("Language") as string;
        }

        // A line break is written as \n in the data files; that is the only escape.
        private static string Unescape(string s)
        {
            return s.Replace("\\n", "\n");
        }
    }
}

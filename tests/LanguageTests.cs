/*
 * Checks the translation layer L against its data. Every string literal the sources pass to L.T or
 * L.F must have a line in each language resource and be shown from that line, and L.Init must
 * choose the language in a fixed order. Literals climbs from the test assembly to the folder
 * holding src/Bradevex.csproj and scrapes the sources with a regex. The resource is parsed as
 * tab-separated pairs. Both tests change L's static state, plus the registry and UI culture, and
 * put back English in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace Bradevex.Tests
{
    // L is static: these tests share one collection so they never switch the language under each other.
    [Collection("Language")]
    public class LanguageTests
    {
        // Every string literal that the built code passes to L.T or L.F.
        static List<string> Literals()
        {
            // The loop climbs parent folders until src/Bradevex.csproj is found. If there is none,
            // GetDirectoryName eventually yields null and Path.Combine throws.
            string dir = Path.GetDirectoryName(typeof(LanguageTests).Assembly.Location);
            while (!File.Exists(Path.Combine(dir, "src", "Bradevex.csproj"))) dir = Path.GetDirectoryName(dir);
            List<string> found = new List<string>();
            foreach (string f in Directory.GetFiles(Path.Combine(dir, "src"), "*.cs"))
            {
                string name = Path.GetFileName(f);
                // These two source files are left out of the scan by name.
                if (name == "Bradevex.2.cs" || name == "Brandmark.cs") continue;
                // Matches L.T( or L.F(, optional whitespace, then a regular C# string literal
                // whose escaped characters are kept together. Only \n and \" are unescaped
                // afterwards, so source text a\"b\nc becomes a, quote, b, newline, c. Verbatim or
                // interpolated strings, and literals that are not the first argument, are not
                // found.
                foreach (Match m in Regex.Matches(File.ReadAllText(f), @"\bL\.[TF]\(\s*""((?:[^""\\]|\\.)*)"""))
                    found.Add(m.Groups[1].Value.Replace("\\n", "\n").Replace("\\\"", "\""));
            }
            return found;
        }

        [Theory]
        [InlineData("de")]
        [InlineData("fr")]
        public void EveryStringInTheCodeHasALineAndIsShownFromIt(string code)
        {
            // Compared with the data file, not with English: a translation may rightly equal it ("Ctrl").
            Dictionary<string, string> lines = new Dictionary<string, string>();
            // The resource name is built from the code, e.g. Bradevex.lang.de.txt, read as UTF-8.
            using (StreamReader r = new StreamReader(typeof(L).Assembly.GetManifestResourceStream("Bradevex.lang." + code + ".txt"), Encoding.UTF8))
            {
                string line;
                while ((line = r.ReadLine()) != null)
                {
                    // A literal \n becomes a newline before splitting on tab. A line without
                    // exactly one tab is skipped, and a repeated key keeps its last value.
                    string[] kv = line.Replace("\\n", "\n").Split('\t');
                    if (kv.Length == 2) lines[kv[0]] = kv[1];
                }
            }
            L.Init(code);
            try
            {
                List<string> literals = Literals();
                // Guards against a broken path or regex finding nothing, which would otherwise
                // pass with an empty list.
                Assert.True(literals.Count > 50, "found only " + literals.Count + " L.T/L.F strings");
                List<string> missing = new List<string>();
                foreach (string s in literals)
                {
                    string want;
                    // A literal fails if the file lacks it or if L.T returns anything other than
                    // the file's text.
                    if (!lines.TryGetValue(s, out want) || L.T(s) != want) missing.Add(s);
                }
                Assert.True(missing.Count == 0, "no " + code + " line for:\n" + string.Join("\n", missing));
            }
            finally { L.Init("en"); }
        }

        /// <summary>
        /// Each row gives the code passed to Init, the stored registry value, the UI culture and
        /// the expected result. Row two passes over xx to take the stored de. Row three passes over
        /// the stored it and takes fr from fr-FR. Row four finds nothing usable and ends in
        /// English.
        /// </summary>
        [Theory]
        [InlineData("fr", "de", "de-DE", "fr")]   // the given code wins
        [InlineData("xx", "de", "fr-FR", "de")]   // else the stored choice
        [InlineData(null, "it", "fr-FR", "fr")]   // else Windows' UI language
        [InlineData(null, null, "ja-JP", "en")]   // else English
        public void InitFallsBackInOrder(string given, string stored, string ui, string expected)
        {
            CultureInfo oldUi = Thread.CurrentThread.CurrentUICulture;
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Bradevex"))
            {
                // The user's real value is kept so the finally block can restore it.
                object old = k.GetValue("Language");
                try
                {
                    // DeleteValue with false does not throw when the value is absent.
                    if (stored == null) k.DeleteValue("Language", false); else k.SetValue("Language", stored);
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(ui);
                    L.Init(given);
                    Assert.Equal(expected, L.Code);
                }
                finally
                {
                    if (old == null) k.DeleteValue("Language", false); else k.SetValue("Language", old);
                    Thread.CurrentThread.CurrentUICulture = oldUi;
                    L.Init("en");
                }
            }
        }
    }
}

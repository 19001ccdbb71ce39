using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Bradevex
{
    // Reads one top-level field out of the small JSON answers the web services give. The answers
    // are flat objects, so a full parser would be more than the program needs.
    static class Json
    {
        /// <summary>
        /// The field's value: a string unescaped, a number or true/false/null as written, or null
        /// when the field is missing.
        /// </summary>
        public static string Field(string json, string name)
        {
            if (json == null) return null;
            Match m = Regex.Match(json, "\"" + Regex.Escape(name) + "\"\\s*:\\s*(?:\"((?:[^\"\\\\]|\\\\.)*)\"|([^,}\\s]+))");
            if (!m.Success) return null;
            return m.Groups[1].Success ? Unescape(m.Groups[1].Value) : m.Groups[2].Value;
        }

        private static string Unescape(string s)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length) { sb.Append(c); continue; }
                char e = s[++i];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        int u;
                        // A \u escape needs four hex digits; a short one is kept as written.
                        if (i + 4 < s.Length && int.TryParse(s.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out u))
                        { sb.Append((char)u); i += 4; }
                        else sb.Append("\\u");
                        break;
                    default: sb.Append(e); break;
                }
            }
            return sb.ToString();
        }
    }
}

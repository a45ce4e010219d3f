/*
 * Defines the placed-object and level records and converts levels to and from text. Saving hands
 * the level to CustomLevelLoader.EncodeV2. Loading sends text that begins with the REPO2 marker to
 * CustomLevelLoader.DecodeV2. Any other text is scanned by hand: the "objects" array is found,
 * split into top-level brace blocks, and each field is read by searching for its quoted key.
 * Missing or unparsable fields fall back to defaults, so a bad field does not make loading fail.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Linq;
using System.IO.Compression;

namespace REPOLevelEditor
{
    [Serializable]
    public class PlacedObjectData
    {
        public string prefabName;
        public float px, py, pz;
        public float rx, ry, rz;   // euler degrees
        /// <summary>
        /// Scale starts at 1 so an object without scale values keeps unit size; ParseObject passes
        /// the same default of 1 to ReadFloat.
        /// </summary>
        public float sx = 1, sy = 1, sz = 1;
    }

    [Serializable]
    public class LevelData
    {
        public string version = "1.0";
        public List<PlacedObjectData> objects = new List<PlacedObjectData>();
    }

    public static class RepoSerializer
    {
        public static string Serialize(LevelData data)
        {
            // compact v2 format
            return CustomLevelLoader.EncodeV2(data);
        }
        /// <summary>
        /// Never returns null: null or empty text gives an empty level with version "1.0", and text
        /// without an "objects" key keeps only its version.
        /// </summary>
        public static LevelData Deserialize(string json)
        {
            LevelData data = new LevelData();
            if (string.IsNullOrEmpty(json)) return data;
            // Detect compact v2 format
            if (json.TrimStart().StartsWith("REPO2"))
                return CustomLevelLoader.DecodeV2(json);
            int objectsKeyStart = json.IndexOf("\"objects\"", StringComparison.Ordinal);
            // The first "version" key anywhere in the text is used, even one that appears after
            // the array.
            string verStr = ReadStringValue(json, "version");
            if (!string.IsNullOrEmpty(verStr)) data.version = verStr;

            if (objectsKeyStart < 0) return data;
            int arrStart = json.IndexOf('[', objectsKeyStart);
            // The array is taken to end at the first ']' after its '['.
            int arrEnd = arrStart < 0 ? -1 : json.IndexOf(']', arrStart);
            if (arrStart < 0 || arrEnd < arrStart) return data;

            string arr = json.Substring(arrStart + 1, arrEnd - arrStart - 1);

            // depth counts brace nesting, so only a brace at depth zero starts or closes an object
            // block.
            int depth = 0, objStart = -1;
            for (int i = 0; i < arr.Length; i++)
            {
                if (arr[i] == '{') { if (depth == 0) objStart = i; depth++; }
                else if (arr[i] == '}')
                {
                    depth--;
                    if (depth == 0 && objStart >= 0)
                    {
                        // The slice includes both braces, so an array body of {"px":1},{"px":2}
                        // gives two blocks, each parsed on its own.
                        PlacedObjectData d = ParseObject(arr.Substring(objStart, i - objStart + 1));
                        if (d != null) data.objects.Add(d);
                        objStart = -1;
                    }
                }
            }
            return data;
        }

        static PlacedObjectData ParseObject(string s)
        {
            return new PlacedObjectData
            {
                prefabName = ReadStringValue(s, "prefabName"),
                px = ReadFloat(s, "px"),
                py = ReadFloat(s, "py"),
                pz = ReadFloat(s, "pz"),
                rx = ReadFloat(s, "rx"),
                ry = ReadFloat(s, "ry"),
                rz = ReadFloat(s, "rz"),
                sx = ReadFloat(s, "sx", 1),
                sy = ReadFloat(s, "sy", 1),
                sz = ReadFloat(s, "sz", 1),
            };
        }

        /// <summary>
        /// Returns "" when the key, its colon or an opening quote is missing. Reading stops at the
        /// first unescaped quote. \n, \r and \t are decoded, and any other escaped character is
        /// kept as is, so \" gives a quote.
        /// </summary>
        static string ReadStringValue(string s, string key)
        {
            string search = "\"" + key + "\"";
            int k = s.IndexOf(search, StringComparison.Ordinal);
            if (k < 0) return "";
            int colon = s.IndexOf(':', k + search.Length);
            if (colon < 0) return "";
            int q1 = colon + 1;
            while (q1 < s.Length && char.IsWhiteSpace(s[q1])) q1++;
            if (q1 >= s.Length || s[q1] != '"') return "";
            q1++;
            StringBuilder sb = new StringBuilder();
            while (q1 < s.Length)
            {
                char c = s[q1++];
                if (c == '"') break;
                if (c == '\\' && q1 < s.Length)
                {
                    char e = s[q1++];
                    if (e == 'n') sb.Append('\n');
                    else if (e == 'r') sb.Append('\r');
                    else if (e == 't') sb.Append('\t');
                    else sb.Append(e);
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The number span is an optional sign followed by digits, dots, exponent letters and
        /// signs. For example, "px": -1.5e2, gives "-1.5e2", which parses to -150. Invariant
        /// culture keeps '.' as the decimal point in every locale.
        /// </summary>
        static float ReadFloat(string s, string key, float def = 0f)
        {
            string search = "\"" + key + "\"";
            int k = s.IndexOf(search, StringComparison.Ordinal);
            if (k < 0) return def;
            int colon = s.IndexOf(':', k + search.Length);
            if (colon < 0) return def;
            int start = colon + 1;
            while (start < s.Length && char.IsWhiteSpace(s[start])) start++;
            int end = start;
            if (end < s.Length && (s[end] == '-' || s[end] == '+')) end++;
            while (end < s.Length && (char.IsDigit(s[end]) || s[end] == '.' || s[end] == 'e' || s[end] == 'E' || s[end] == '-' || s[end] == '+')) end++;
            if (!float.TryParse(s.Substring(start, end - start), NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) return def;
            return f;
        }

        /// <summary>
        /// Writes at most four decimals, so 1.23456 becomes "1.2346" and 2 becomes "2".
        /// </summary>
        static string Num(float f) => f.ToString("0.####", CultureInfo.InvariantCulture);
        /// <summary>
        /// Adds backslash escapes that ReadStringValue removes again when the text is read back.
        /// </summary>
        static string Escape(string s) => string.IsNullOrEmpty(s) ? "" : s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
    }
}

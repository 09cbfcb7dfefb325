/*
 * Keeps the working plan in plan.ini and the named favorites in favorites.txt, both in Log.Dir.
 * plan.ini has one [Entry] section per entry in row order, with one key=value line per field,
 * written culture-invariant. Parse reads whatever it can: unknown keys and bad values are skipped,
 * so a damaged file still gives the entries that could be read. Each favorite is one line: the
 * escaped name, a tab, and the escaped plan text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SleepWake
{
    internal static class PlanStore
    {
        /// <summary>
        /// The same format is used for writing and reading, with the invariant culture. It has no
        /// fraction or offset, so a round trip keeps whole seconds only.
        /// </summary>
        const string DateFormat = "yyyy-MM-ddTHH:mm:ss";

        static string FilePath { get { return Path.Combine(Log.Dir, "plan.ini"); } }

        /// <summary>
        /// A missing or unreadable file gives an empty plan.
        /// </summary>
        public static Plan Load()
        {
            // The failure message goes to app.log, and the caller gets the same empty plan as for
            // a missing file, so the two cases cannot be told apart.
            try
            {
                if (File.Exists(FilePath)) return Parse(File.ReadAllText(FilePath, Encoding.UTF8));
            }
            catch (Exception ex) { Log.App("plan load failed: " + ex.Message); }
            return new Plan();
        }

        public static void Save(Plan plan)
        {
            // Unlike Load, Save lets I/O errors through. The folder is created first because it
            // may not exist before the first save.
            Directory.CreateDirectory(Log.Dir);
            File.WriteAllText(FilePath, Serialize(plan), Encoding.UTF8);
        }

        public static string Serialize(Plan plan)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            StringBuilder sb = new StringBuilder();
            foreach (ScheduleEntry e in plan.Entries)
            {
                sb.AppendLine("[Entry]");
                sb.AppendLine("Type=" + e.Type);
                sb.AppendLine("Enabled=" + (e.Enabled ? 1 : 0));
                sb.AppendLine("WakeOnly=" + (e.WakeOnly ? 1 : 0));
                sb.AppendLine("SleepAt=" + e.SleepAt.ToString(DateFormat, inv));
                sb.AppendLine("WakeAt=" + e.WakeAt.ToString(DateFormat, inv));
                // The "c" format round-trips through TimeSpan.TryParseExact with the same format;
                // 23:00 is written as 23:00:00.
                sb.AppendLine("SleepTime=" + e.SleepTime.ToString("c", inv));
                sb.AppendLine("WakeTime=" + e.WakeTime.ToString("c", inv));
                sb.AppendLine("IntervalDays=" + e.IntervalDays.ToString(inv));
                sb.AppendLine("StartDate=" + e.StartDate.ToString(DateFormat, inv));
                string days = "";
                // Seven 0/1 characters, Sunday first as in Weekdays; Monday and Friday give
                // 0100010.
                for (int i = 0; i < 7; i++) days += e.Weekdays[i] ? "1" : "0";
                sb.AppendLine("Weekdays=" + days);
            }
            return sb.ToString();
        }

        public static Plan Parse(string text)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            Plan plan = new Plan();
            ScheduleEntry e = null;
            // Splitting on the line feed and trimming each line also removes the carriage return
            // that AppendLine leaves at Windows line ends. Null text parses as an empty plan.
            foreach (string raw in (text ?? "").Split('\n'))
            {
                string line = raw.Trim();
                if (line == "[Entry]")
                {
                    // Every header starts a fresh entry with ScheduleEntry's defaults, so a key
                    // missing from a section keeps its default; for example, Enabled stays true.
                    e = new ScheduleEntry();
                    plan.Entries.Add(e);
                    continue;
                }
                int eq = line.IndexOf('=');
                // Lines before the first header, and lines without '=', are ignored. The key ends
                // at the first '=', so a value may itself contain '='.
                if (e == null || eq < 0) continue;
                string key = line.Substring(0, eq), v = line.Substring(eq + 1);
                EntryType t;
                DateTime d;
                TimeSpan ts;
                int n;
                switch (key)
                {
                    // IsDefined rejects a number that Enum.TryParse accepts but that names no
                    // member, and a rejected value keeps the default type.
                    case "Type": if (Enum.TryParse(v, out t) && Enum.IsDefined(typeof(EntryType), t)) e.Type = t; break;
                    // Only "1" means true; "0", empty text or anything else gives false.
                    case "Enabled": e.Enabled = v == "1"; break;
                    case "WakeOnly": e.WakeOnly = v == "1"; break;
                    case "SleepAt": if (DateTime.TryParseExact(v, DateFormat, inv, DateTimeStyles.None, out d)) e.SleepAt = d; break;
                    case "WakeAt": if (DateTime.TryParseExact(v, DateFormat, inv, DateTimeStyles.None, out d)) e.WakeAt = d; break;
                    case "SleepTime": if (TimeSpan.TryParseExact(v, "c", inv, out ts)) e.SleepTime = ts; break;
                    case "WakeTime": if (TimeSpan.TryParseExact(v, "c", inv, out ts)) e.WakeTime = ts; break;
                    case "IntervalDays": if (int.TryParse(v, NumberStyles.Integer, inv, out n)) e.IntervalDays = n; break;
                    case "StartDate": if (DateTime.TryParseExact(v, DateFormat, inv, DateTimeStyles.None, out d)) e.StartDate = d; break;
                    case "Weekdays":
                        // A short value sets only its leading days and leaves the rest at their
                        // defaults, and characters past seven are ignored: "01" sets Sunday false
                        // and Monday true.
                        for (int i = 0; i < 7 && i < v.Length; i++) e.Weekdays[i] = v[i] == '1';
                        break;
                }
            }
            return plan;
        }
    }

    /// <summary>
    /// The list keeps file order and allows repeated names; each pair is a favorite's name and its
    /// plan text.
    /// </summary>
    internal static class FavoritesStore
    {
        static string FilePath { get { return Path.Combine(Log.Dir, "favorites.txt"); } }

        /// <summary>
        /// A missing file gives an empty list; lines without a tab are skipped.
        /// </summary>
        public static List<KeyValuePair<string, string>> LoadAll()
        {
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            if (!File.Exists(FilePath)) return list;
            foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
            {
                int tab = line.IndexOf('\t');
                if (tab < 0) continue;
                // The first tab is the separator. Escape has turned every tab inside a name into
                // backslash-t, so a raw tab can only be the one SaveAll wrote.
                list.Add(new KeyValuePair<string, string>(Unescape(line.Substring(0, tab)), Unescape(line.Substring(tab + 1))));
            }
            return list;
        }

        public static void SaveAll(List<KeyValuePair<string, string>> list)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in list)
                sb.Append(Escape(kv.Key)).Append('\t').Append(Escape(kv.Value)).Append('\n');
            Directory.CreateDirectory(Log.Dir);
            File.WriteAllText(FilePath, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Backslash goes first, so the escapes added after it are not doubled.
        /// </summary>
        static string Escape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        static string Unescape(string s)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    // A backslash takes the next character. t, r and n become tab, carriage return
                    // and line feed, and any other character, including a second backslash, is
                    // kept as is, so a doubled backslash becomes one. A lone backslash at the end
                    // of the text is kept.
                    c = s[++i];
                    if (c == 't') c = '\t';
                    else if (c == 'r') c = '\r';
                    else if (c == 'n') c = '\n';
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}

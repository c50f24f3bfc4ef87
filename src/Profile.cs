using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DiamondHotbar
{
    // One file per character, in the BepInEx config folder, keyed by Player.GetPlayerID().
    // The header is written even when there is nothing to remember.
    static class Profile
    {
        const string LegacyKey = "zalvoza.diamondhotbar.pairs"; // oldest home - imported once, never written
        const string PairPrefix = "pair.";
        const string HelmetKey = "helmet.previous";
        const string DeathPrefix = "death.";
        const string SpearPrefix = "spear.";

        static string Folder => BepInEx.Paths.ConfigPath;

        static string PathFor(Player player, string kind)
        {
            long id = player.GetPlayerID();
            if (id == 0) return null; // not logged in yet - try again on load/save
            // Player id 42 and kind "profile" give a file name ending in ".profile.42.cfg"; kind
            // "pairs" names the older file read on import.
            return System.IO.Path.Combine(Folder, string.Format("{0}.{1}.{2}.cfg", "zalvoza.diamondhud", kind, id));
        }

        /// <summary>
        /// Read splits at the first '=' and works line by line, so an entry that is empty or holds
        /// '=' or a line break is skipped instead of written.
        /// </summary>
        static bool Safe(string s) => !string.IsNullOrEmpty(s) && s.IndexOf('=') < 0 && s.IndexOf('\n') < 0 && s.IndexOf('\r') < 0;

        /// <summary>
        /// combos must not be null; death and spearHomes may be.
        /// </summary>
        public static void Save(Player player, Dictionary<string, string> combos, string prevHelmet,
                                Dictionary<string, string> death, Dictionary<string, Vector2i> spearHomes)
        {
            string path = player != null ? PathFor(player, "profile") : null;
            if (path == null) return;
            // A plain text file next to the other mods' files, so the user can inspect and edit it.
            var sb = new StringBuilder();
            sb.AppendLine("# Diamond HUD - what the mod remembers about this character.");
            sb.AppendLine("# Edit freely: the file is read when the character loads.");
            sb.AppendLine("# Character: " + player.GetPlayerName());
            sb.AppendLine("#");
            sb.AppendLine("#   pair.<weapon> = <shield>   a remembered pairing");
            sb.AppendLine("#   helmet.previous = <helmet> what to put back when the circlet comes off");
            sb.AppendLine("#   death.<slot> = <item>      what you were wearing there when you died.");
            sb.AppendLine("#                              A slot that was empty has no line at all,");
            sb.AppendLine("#                              which is how it stays out of the way.");
            sb.AppendLine("#   spear.<spear> = x,y        the hotbar slot that spear is thrown from,");
            sb.AppendLine("#                              and the one it is put back into.");
            sb.AppendLine();
            foreach (var kv in combos)
            {
                if (!Safe(kv.Key) || !Safe(kv.Value)) continue;
                sb.Append(PairPrefix).Append(kv.Key).Append(" = ").AppendLine(kv.Value);
            }
            // A null or unsafe helmet gives no line at all, which Load reads back as null.
            if (Safe(prevHelmet)) sb.Append(HelmetKey).Append(" = ").AppendLine(prevHelmet);
            if (death != null)
            {
                foreach (var kv in death)
                {
                    if (!Safe(kv.Key) || !Safe(kv.Value)) continue;
                    sb.Append(DeathPrefix).Append(kv.Key).Append(" = ").AppendLine(kv.Value);
                }
            }
            if (spearHomes != null)
            {
                foreach (var kv in spearHomes)
                {
                    // Negative coordinates are left out; Vector2i(3, 0) is written as
                    // "spear.<name> = 3,0".
                    if (!Safe(kv.Key) || kv.Value.x < 0 || kv.Value.y < 0) continue;
                    sb.Append(SpearPrefix).Append(kv.Key).Append(" = ").Append(kv.Value.x).Append(',').Append(kv.Value.y).AppendLine();
                }
            }
            // The whole file is replaced on each save. A write failure is logged and the save is
            // lost; nothing is thrown.
            try { System.IO.File.WriteAllText(path, sb.ToString()); }
            catch (System.Exception e) { Plugin.Instance.Log.LogWarning("Could not write " + path + ": " + e.Message); }
        }

        // prevHelmet: null if the file holds no helmet line at all.
        // spearHomes: spear name -> grid position of its hotbar slot, so each can be
        // thrown from a different slot, and put back where it was taken from.
        public static void Load(Player player, Dictionary<string, string> combos, out string prevHelmet,
                                Dictionary<string, string> death, Dictionary<string, Vector2i> spearHomes)
        {
            // Cleared before any early return, so a character without a file never keeps the
            // previous character's entries.
            combos.Clear();
            death?.Clear();
            spearHomes?.Clear();
            prevHelmet = null;
            if (player == null) return;
            var current = PathFor(player, "profile");
            if (current == null) return;

            // The older "pairs" file is tried first, and legacy custom data only when that file
            // gave nothing. Writing the current file afterwards sends later loads down the other
            // path.
            if (!System.IO.File.Exists(current))
            {
                // No current file yet: import from the older per-character file or the
                // legacy custom data, and write the current file if anything came in.
                if (Read(PathFor(player, "pairs"), combos, out prevHelmet, death, spearHomes) || ImportLegacy(player, combos))
                    Save(player, combos, prevHelmet, death, spearHomes);
                return;
            }
            // The current file is the whole truth once it exists - a missing helmet line
            // reads back as null instead of pulling up an older copy.
            Read(current, combos, out prevHelmet, death, spearHomes);
        }

        static bool Read(string path, Dictionary<string, string> combos, out string prevHelmet,
                         Dictionary<string, string> death, Dictionary<string, Vector2i> spearHomes)
        {
            prevHelmet = null;
            if (path == null || !System.IO.File.Exists(path)) return false;
            // Only growth of combos counts as new; death and spearHomes count whenever they are
            // non-empty.
            int before = combos.Count;
            // On a read error, the entries taken so far stay in the dictionaries, yet false is
            // returned.
            try
            {
                foreach (string raw in System.IO.File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#') continue;
                    int eq = line.IndexOf('=');
                    // Skips a line starting with '=' (no key) or ending with it (no value); any
                    // later '=' stays in the value.
                    if (eq <= 0 || eq == line.Length - 1) continue;
                    string key = line.Substring(0, eq).Trim();
                    string val = line.Substring(eq + 1).Trim();
                    if (key.Length == 0 || val.Length == 0) continue;
                    if (key == HelmetKey) { prevHelmet = val; continue; }
                    if (key.StartsWith(SpearPrefix)) { // before the generic pair. check below
                        if (spearHomes != null) {
                            // x,y
                            int c = val.IndexOf(',');
                            int sx, sy;
                            // "3,0" and "3, 0" both give (3, 0). A negative, missing or
                            // non-numeric part drops the line without a warning.
                            if (c > 0 && int.TryParse(val.Substring(0, c).Trim(), out sx) && int.TryParse(val.Substring(c + 1).Trim(), out sy)
                                && sx >= 0 && sy >= 0) spearHomes[key.Substring(SpearPrefix.Length)] = new Vector2i(sx, sy);
                        }
                        continue;
                    }
                    if (key.StartsWith(DeathPrefix)) { if (death != null) death[key.Substring(DeathPrefix.Length)] = val; continue; }
                    // A line without a prefix is read as a pairing too.
                    if (key.StartsWith(PairPrefix)) key = key.Substring(PairPrefix.Length);
                    combos[key] = val;
                }
            }
            catch (System.Exception e) { Plugin.Instance.Log.LogWarning("Could not read " + path + ": " + e.Message); return false; }
            // True when the file contributed anything.
            return combos.Count > before || prevHelmet != null || (spearHomes != null && spearHomes.Count > 0) || (death != null && death.Count > 0);
        }

        // The oldest home: the character's custom data, "p=weapon|shield" entries joined by ';'.
        // Read once, then rewritten in the current file and never written again.
        static bool ImportLegacy(Player player, Dictionary<string, string> combos)
        {
            if (player.m_customData == null) return false;
            if (!player.m_customData.TryGetValue(LegacyKey, out string raw) || string.IsNullOrEmpty(raw)) return false;
            foreach (string entry in raw.Split(';'))
            {
                // "p=A|B;p=C|D" yields A->B and C->D; entries without "p=" are ignored.
                if (!entry.StartsWith("p=")) continue;
                string body = entry.Substring(2);
                // Split at the first '|': "p=A|B|C" maps A to "B|C". An empty weapon or shield
                // skips the entry.
                int bar = body.IndexOf('|');
                if (bar <= 0 || bar == body.Length - 1) continue;
                combos[body.Substring(0, bar)] = body.Substring(bar + 1);
            }
            if (combos.Count == 0) return false;
            Plugin.Instance.Log.LogInfo(string.Format("Imported {0} shield pairings from the character file.", combos.Count));
            return true;
        }
    }
}

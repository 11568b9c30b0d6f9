/*
 * Pins the password of every place that needs one to the first value the game produced for it in a
 * city, by rewriting the result of GetPassword in a Harmony postfix. The first value seen for a
 * key goes into an in-memory map and is appended to a per-city text file, and later calls get that
 * stored value back. A prefix and finalizer around graffiti drawing set a flag so the log can say
 * which word the wall was painted with. Tick, driven by the periodic ticker, logs each place
 * needing a password once per city and address count, and NewLoad makes it log again.
 */
using System;
using HarmonyLib;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;

namespace SoDPatch
{
    // The password of each address is picked at random afresh every time the game is
    // loaded, so the graffiti drawn next to a lock and the code you read at the front
    // door can stop agreeing. Kept per city and per place, so every walk up to an
    // address shows the same number for the rest of the game.
    internal static class StablePasswords
    {
        /// <summary>
        /// Both entries are bound in Apply, which has to run before After or Tick reads them.
        /// </summary>
        private static ConfigEntry<bool> keep;
        private static ConfigEntry<bool> sameKind;
        /// <summary>
        /// Sanitised name of the city whose file is loaded into words; a different name makes
        /// CityReady reload the map.
        /// </summary>
        private static string cityKey = "";
        /// <summary>
        /// Keys are "kind:" plus a preset name or "place:" plus an address id, and values are the
        /// kept password; the city's file holds the same pairs, one tab-separated line each.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> words
            = new System.Collections.Generic.Dictionary<string, string>();
        /// <summary>
        /// Last "city|address count" mark that Tick logged for; empty means the list is logged
        /// again.
        /// </summary>
        private static string checkedFor = "";
        /// <summary>
        /// One shared cap on After's log lines; every logged case bumps it, so output stops after a
        /// few dozen lines.
        /// </summary>
        private static int logs;
        // True while the game is drawing the graffiti, so the password painted on
        // the wall can be reported rather than guessed
        private static bool drawing;

        /// <summary>
        /// Runs once at startup; if GetPassword is missing nothing is patched, while the graffiti
        /// hook is optional.
        /// </summary>
        internal static void Apply(Harmony h, BasePlugin plugin)
        {
            keep = plugin.Config.Bind("Shops", "KeepPasswords", true,
                "Black market and weapons dealer passwords stay the same for the whole city, across reloads (the first one a place gets is kept).");
            sameKind = plugin.Config.Bind("Shops", "SameForEveryDealer", true,
                "Every dealer of the same kind uses one password, so the password graffiti fits all of them, not only the first.");

            // every password a place hands out passes through here
            var pw = AccessTools.Method(typeof(NewAddress), "GetPassword");
            if (pw == null) { Plugin.L.LogWarning("[PASSWORDS] GetPassword not found"); return; }
            // A postfix, so the game's own password is computed first and only then replaced.
            h.Patch(pw, postfix: new HarmonyMethod(typeof(StablePasswords), nameof(After)));

            // the graffiti reports its own digits while it is being drawn
            var draw = AccessTools.Method(typeof(GameplayController), "ProcessDynamicTextImages");
            // A finalizer rather than a postfix clears the drawing flag even when the drawing
            // throws.
            if (draw != null)
                h.Patch(draw,
                    prefix: new HarmonyMethod(typeof(StablePasswords), nameof(DrawStart)),
                    finalizer: new HarmonyMethod(typeof(StablePasswords), nameof(DrawEnd)));
            Plugin.Info("[PASSWORDS] keep " + keep.Value + ", same for every dealer " + sameKind.Value);
        }

        /// <summary>
        /// One file per city under the BepInEx root, e.g. key "Old_Town" gives
        /// alnotra-patch-passwords/Old_Town.txt.
        /// </summary>
        private static string FileFor(string key)
        {
            return System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath,
                "alnotra-patch-passwords", key + ".txt");
        }

        /// <summary>
        /// Returns false until a named city exists; on the first call for a city, or after the city
        /// changes, it reloads words from that city's file.
        /// </summary>
        private static bool CityReady()
        {
            CityData city = CityData.Instance;
            if (city == null || string.IsNullOrEmpty(city.cityName)) return false;
            string k = city.cityName;
            // Characters not allowed in file names become underscores, so "A/B" is keyed as "A_B".
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) k = k.Replace(c, '_');
            if (k == cityKey) return true;
            cityKey = k;
            // Cleared before reading so no key from the previous city survives; a failed read
            // leaves the map empty and still returns true.
            words.Clear();
            try
            {
                string f = FileFor(k);
                if (System.IO.File.Exists(f))
                    foreach (string line in System.IO.File.ReadAllLines(f))
                    {
                        int t = line.IndexOf('\t');
                        // Split at the first tab; lines with no tab or starting with one are
                        // skipped, and a key that appears twice keeps its last line.
                        if (t > 0) words[line.Substring(0, t)] = line.Substring(t + 1);
                    }
                Plugin.Info("[PASSWORDS] " + city.cityName + ": " + words.Count + " kept passwords");
            }
            catch (Exception e) { Plugin.L.LogWarning("[PASSWORDS] read " + e.Message); }
            return true;
        }

        /// <summary>
        /// Appends one key-tab-word line and never rewrites the file; a failed write is only
        /// logged, and the word stays kept in memory.
        /// </summary>
        private static void Save(string key, string word)
        {
            try
            {
                string f = FileFor(cityKey);
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(f));
                System.IO.File.AppendAllText(f, key + "\t" + word + Environment.NewLine);
            }
            catch (Exception e) { Plugin.L.LogWarning("[PASSWORDS] write " + e.Message); }
        }

        private static void DrawStart() { drawing = true; }
        /// <summary>
        /// Returning the exception unchanged leaves the game's own error handling as it was.
        /// </summary>
        private static Exception DrawEnd(Exception __exception) { drawing = false; return __exception; }

        // a new load lists the passwords again
        internal static void NewLoad() { checkedFor = ""; }

        // lists, once per city, every place that needs a password and the password it accepts
        internal static void Tick()
        {
            CityData city = CityData.Instance;
            if (city == null || city.addressDirectory == null || string.IsNullOrEmpty(city.cityName)) return;
            // The address count is part of the mark, so a growing directory is listed again, e.g.
            // "Town|120" then "Town|121".
            string mark = city.cityName + "|" + city.addressDirectory.Count.ToString();
            if (checkedFor == mark) return;
            checkedFor = mark;
            var found = new System.Collections.Generic.List<string>();
            foreach (var a in city.addressDirectory)
            {
                if (a == null || a.addressPreset == null || !a.addressPreset.needsPassword) continue;
                string got;
                // This call goes through the After postfix too, so the listing pass also stores
                // the first password of each place.
                try { got = a.GetPassword() ?? ""; }
                catch (Exception e) { got = "(error " + e.GetType().Name + ")"; }
                found.Add(a.name + " (" + a.addressPreset.name + ") accepts '" + got + "'");
            }
            Plugin.Info("[PASSWORDS] check for " + city.cityName + ": " + (found.Count == 0
                ? "no place needs a password"
                : string.Join("; ", found)));
        }

        /// <summary>
        /// Skips when the setting is off, when the game returned nothing, or when the place's
        /// preset does not need a password.
        /// </summary>
        private static void After(NewAddress __instance, ref string __result)
        {
            try
            {
                if (!keep.Value) return;
                if (string.IsNullOrEmpty(__result)) return;
                AddressPreset preset = __instance == null ? null : __instance.addressPreset;
                if (preset == null || !preset.needsPassword) return;
                if (!CityReady()) return;
                // With SameForEveryDealer on, all places of one preset share a key, so the first
                // dealer's word becomes every dealer's word; otherwise each address id keeps its
                // own.
                string key = sameKind.Value ? "kind:" + preset.name : "place:" + __instance.id;
                string kept;
                if (words.TryGetValue(key, out kept))
                {
                    if (kept != __result && logs++ < 20)
                        Plugin.Info("[PASSWORDS] " + __instance.name + ": game said '" + __result + "', kept '" + kept + "'");
                    // Overwriting __result is what makes the game use the kept word instead of the
                    // fresh one.
                    __result = kept;
                    // while the graffiti is being drawn, this is the word it shows
                    if (drawing && logs++ < 40)
                        Plugin.Info("[PASSWORDS] graffiti for " + preset.name + " drawn with '" + kept + "'");
                    return;
                }
                // First sighting for this key: the game's own word becomes the kept one, in memory
                // and on disk.
                words[key] = __result;
                Save(key, __result);
                if (logs++ < 20)
                    Plugin.Info("[PASSWORDS] " + __instance.name + " (" + preset.name + "): '" + __result
                        + "' kept for this city" + (drawing ? " (graffiti drawn with it)" : ""));
            }
            catch (Exception e) { if (logs++ < 20) Plugin.L.LogWarning("[PASSWORDS] " + e.Message); }
        }
    }
}

/*
 * Replaces a sell row's placeholder label with a real item name and logs what the item offered for
 * the first rows. The Harmony postfix runs after the shop button updates its text. It checks the
 * row's sell-mode flag, item and text component. Only when the shown text matches the template
 * exactly does it try GetName, then PresetName, and it writes a result only if Usable accepts it.
 * Stolen and the other fields feed the log line only.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace SoDPatch
{
    // Sell rows that still show the template text "[Shop Item Name]" get the item's name
    // instead: its own name, else the preset's localised name, else the preset's asset name.
    // The first rows seen are written to the detailed log.
    [HarmonyPatch(typeof(ShopSelectButtonController), "UpdateButtonText")]
    internal static class SellRowNames
    {
        const string Template = "[Shop Item Name]";
        /// <summary>
        /// Static, so one count covers every row for the whole process; once it reaches 40, logging
        /// stops but renaming carries on.
        /// </summary>
        static int logged;                        // log lines written so far
        const int MaxLogLines = 40;

        /// <summary>Runs ahead of other postfixes on the same method.</summary>
        [HarmonyPostfix, HarmonyPriority(Priority.First)]
        static void Postfix(ShopSelectButtonController __instance)
        {
            try
            {
                var b = __instance;
                // Buy rows, and rows with no item or text component, are left as the game drew
                // them.
                if (b == null || !b.sellMode || b.sellInteractable == null || b.text == null) return;

                Interactable item = b.sellInteractable;
                string shown = b.text.text;
                bool template = shown == Template;

                string name = "";
                string nameError = "";
                // A throwing GetName leaves name empty, so the fallback is used, and only the
                // exception type is kept for the log.
                try { name = item.GetName(); }
                catch (System.Exception e) { nameError = e.GetType().Name; }

                string written = "";
                if (template)
                {
                    // For example, if GetName returns "" or the template itself, PresetName is
                    // used: the localised name if there is one, otherwise the asset name.
                    written = Usable(name) ? name : PresetName(item);
                    // If every source is empty, the template text stays on the row.
                    if (Usable(written)) b.text.text = written;
                }

                // The counter advances whether or not DetailedLog is on, because Plugin.Info only
                // decides whether the line is written.
                if (logged < MaxLogLines)
                {
                    logged++;
                    Plugin.Info($"[SELLROW] id {item.id} preset '{item.preset?.name}' stolen {Stolen(item)} shown '{shown}' GetName '{name}'{(nameError == "" ? "" : " threw " + nameError)} name field '{item.name}' nEvKey {item.nEvKey} evidence {(item.evidence == null ? "none" : item.evidence.GetType().Name)}{(template ? $" wrote '{written}', now '{b.text.text}'" : "")}");
                }
            }
            catch (System.Exception e) { Plugin.L.LogWarning($"[SELLROW] failed: {e.GetType().Name} {e.Message}"); }
        }

        /// <summary>
        /// Rejects the template too, so a name that merely echoes the placeholder counts as no
        /// name.
        /// </summary>
        static bool Usable(string s) => !string.IsNullOrWhiteSpace(s) && s != Template;

        /// <summary>
        /// The preset's localised name from "evidence.names", or the preset's asset name
        /// when that gives nothing usable.
        /// </summary>
        static string PresetName(Interactable item)
        {
            const string locSource = "evidence.names";
            InteractablePreset preset = item.preset;
            if (preset == null) return "";

            string asset = preset.name;
            string display = "";
            // A failed lookup leaves display empty, which falls through to the asset name.
            try { display = Strings.Get(locSource, asset); } catch { }
            return Usable(display) ? display : asset;
        }

        // Whether an active fine record names this item for theft.
        static bool Stolen(Interactable item)
        {
            var records = StatusController.Instance?.activeFineRecords;
            if (records == null) return false;
            // A linear scan; a record matches only when both the object id and the stolen crime
            // type agree.
            for (int i = 0; i < records.Count; i++)
            {
                var r = records[i];
                if (r != null && r.objectID == item.id &&
                    r.crime == StatusController.CrimeType.stolen) return true;
            }
            return false;
        }
    }
}

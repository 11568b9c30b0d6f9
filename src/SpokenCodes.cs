/*
 * Adds a citizen's passcode to the player's acquired passcodes when the game merges evidence keys
 * and one of them is name. Apply installs a postfix on Evidence.MergeDataKeys. After checks that a
 * game is running, finds the citizen behind the evidence, reports the passcode to
 * TypedCodes.Shown, and adds it only if no acquired passcode is the same object or has the same
 * type and id.
 */
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using System;
using System.Reflection;

namespace SoDPatch;

// A passcode that a citizen tells you in conversation is added to your list of passcodes, the
// same as one that is found written down on a note.
//
// What is patched: Evidence.MergeDataKeys. When one of the two keys merged is name and the evidence
// is a citizen with a passcode, that passcode is added unless it is already known.
internal static class SpokenCodes
{
    /// <summary>
    /// Read only in Apply; when it is false no patch is installed.
    /// </summary>
    private static ConfigEntry<bool> on;
    /// <summary>
    /// Caps both information and warning lines at 40 in total.
    /// </summary>
    private static int logs;

    internal static void Apply(Harmony h, BasePlugin plugin)
    {
        on = plugin.Config.Bind("Passwords", "LearnSpokenCodes", true, "A passcode a citizen tells you in conversation is added to your passcodes, like one found on a note.");
        if (!on.Value) return;

        // A null result means the method was not found, and nothing is patched.
        MethodInfo merge = AccessTools.Method(typeof(Evidence), "MergeDataKeys");
        if (merge == null) { Plugin.L.LogWarning("[SPOKEN] file merge not found"); return; }
        // After the game has merged the keys.
        h.Patch(merge, postfix: new HarmonyMethod(typeof(SpokenCodes), nameof(After)));
        Plugin.Info("[SPOKEN] codes told in conversation are learned");
    }

    private static void After(Evidence __instance, Evidence.DataKey keyOne, Evidence.DataKey keyTwo)
    {
        try
        {
            // Only when one of the merged keys is the name.
            if (keyOne != Evidence.DataKey.name && keyTwo != Evidence.DataKey.name) return;

            var sd = SessionData.Instance;
            // Nothing happens before a game has started or while there is no player.
            if (sd == null || !sd.startedGame || Player.Instance == null) return;

            // The citizen behind the evidence, if it is a citizen's evidence.
            Human citizen = __instance?.TryCast<EvidenceCitizen>()?.witnessController;
            // TryCast gives null for evidence that is not a citizen's, and citizens with no
            // passcode also end here.
            GameplayController.Passcode p = citizen?.passcode;
            var gc = GameplayController.Instance;
            if (p == null || gc?.acquiredPasscodes == null) return;

            // Called before the known check, so it runs on every qualifying merge, even for a
            // passcode already held.
            TypedCodes.Shown(p, "a conversation");

            for (int i = 0; i < gc.acquiredPasscodes.Count; i++)
            {
                var k = gc.acquiredPasscodes[i];
                if (k == null) continue;
                // A match on the same object, or on equal type and id, counts as known and ends
                // the method without adding.
                if (k.Pointer == p.Pointer || (k.type == p.type && k.id == p.id)) return;   // already known
            }

            // Adds the citizen's own passcode.
            gc.AddPasscode(p, true);
            if (logs++ < 40) Plugin.Info($"[SPOKEN] {citizen.GetCitizenName()} told you their passcode ({p.type} {p.id}): now known");
        }
        catch (Exception e) { if (logs++ < 40) Plugin.L.LogWarning("[SPOKEN] " + e.GetType().Name + " " + e.Message); }
    }
}

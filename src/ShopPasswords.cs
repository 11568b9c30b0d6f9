/*
 * When the LogShopTalk option is on at load, patches DialogController.ExecuteDialog with a postfix
 * named After on this class. With the option off or the method not found, nothing is patched and
 * dialog runs as in the game.
 */
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

// Logs the dialog chosen at businesses and whether the place needs a password, to trace the
// password question.

namespace SoDPatch;

internal static class ShopPasswords
{
    private static ConfigEntry<bool> logTalk = null!;

    internal static void Apply(Harmony h, BasePlugin plugin)
    {
        logTalk = plugin.Config.Bind("Shops", "LogShopTalk", false,
            "Log the dialog you choose at businesses and whether the place needs a password (for the password question fix).");
        // The option is read only here at load, so changing it takes effect after a restart.
        if (!logTalk.Value)
        {
            return;
        }
        System.Reflection.MethodInfo? exec = AccessTools.Method(typeof(DialogController), "ExecuteDialog");
        if (exec == null)
        {
            Plugin.L.LogWarning("[SHOPTALK] ExecuteDialog not found");
            return;
        }
        h.Patch(exec, postfix: new HarmonyMethod(typeof(ShopPasswords), nameof(After)));
        Plugin.Info("[SHOPTALK] logging dialog at businesses");
    }

    private static int logs;

    private static void After(DialogPreset preset, Human saysTo)
    {
        try
        {
            // Only the first 40 dialogs are logged.
            if (logs >= 40) return;
            NewAddress place = saysTo?.currentGameLocation?.thisAsAddress;
            if (place == null) return;
            logs++;
            Plugin.Info($"[SHOPTALK] '{preset?.name}' at {place.name}, needs a password: {place.addressPreset?.needsPassword ?? false}");
        }
        catch (System.Exception e) { if (logs++ < 40) Plugin.L.LogWarning("[SHOPTALK] " + e.GetType().Name + " " + e.Message); }
    }
}

// Stand-in for the game's Strings (the localised text tables): only the members the plug-in uses.
using Il2CppSystem.Collections.Generic;
public class Strings : Il2CppSystem.Object
{
    public class DisplayString : Il2CppSystem.Object { public string displayStr; public string alternateStr; }
    public enum LinkSetting { none, NameAndPasscode }
    public static Dictionary<string, Dictionary<string, DisplayString>> stringTable = new Dictionary<string, Dictionary<string, DisplayString>>();
    public static string Get(string dictionary, string key) => stringTable != null && stringTable.TryGetValue(dictionary, out var d) && key != null && d.TryGetValue(key, out var s) ? s.displayStr : "";
    // The body text of the thing, kept in the evidence text table under its evidence key.
    public static string GetMainTextFromInteractable(Interactable interactable, LinkSetting link) => Get("evidence.body", interactable?.nEvKey);
}

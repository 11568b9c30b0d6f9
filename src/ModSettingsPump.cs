/*
 * Runs the mod's settings menu every frame and connects it to the game's input. A MonoBehaviour's
 * Update calls ModSettingsMenu.Frame. Three hook methods in Harmony prefix form let the menu take
 * over clicks, the back action and the game's input handling while its page is showing.
 * ModSettingsInput reads the keyboard through the legacy Unity Input class and the first gamepad
 * through Rewired, finding both by reflection, and it caches each lookup in static fields so only
 * the first call pays for the search.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using BepInEx.Unity.IL2CPP;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SoDPatch;

public class ModSettingsPump : MonoBehaviour
{
    public ModSettingsPump(IntPtr ptr) : base(ptr) { }

    /// <summary>
    /// Counts exceptions thrown by Frame. Only the first 30 are logged, while errors runs from 0 to
    /// 29, and after that failures are swallowed silently while Frame keeps running every frame.
    /// </summary>
    static int errors;

    void Update()
    {
        try { ModSettingsMenu.Frame(); }
        catch (Exception e) { if (errors++ < 30) Plugin.L.LogWarning("[MODSET] " + e.GetType().Name + " " + e.Message); }
    }
}

static class ModSettingsHooks
{
    /// <summary>
    /// The return value decides whether the game's own click handling runs, since a prefix
    /// returning false skips the original. An exception returns true, so the game still handles the
    /// click.
    /// </summary>
    internal static bool Click(ButtonController __instance, PointerEventData eventData)
    {
        try { return ModSettingsMenu.Click(__instance, eventData); } catch { return true; }
    }

    /// <summary>
    /// On the mod page this closes it through Back and returns false, which skips the game's own
    /// previous-page step. Anywhere else, or on error, the game carries on.
    /// </summary>
    internal static bool Previous()
    {
        try { if (ModSettingsMenu.OnOurPage()) { ModSettingsMenu.Back(); return false; } } catch { }
        return true;
    }

    internal static bool Input()
    {
        try
        {
            if (!ModSettingsMenu.OnOurPage()) return true;
            if (ModSettingsMenu.Binding) return false;
            // With no popup open, a fresh Escape press is kept from the game's handler. With a
            // popup open, Escape passes through to the game.
            if (!ModSettingsMenu.Popup() && ModSettingsInput.Key(KeyCode.Escape)) return false;
        }
        catch { }
        return true;
    }
}

static class ModSettingsInput
{
    static MethodInfo down;
    static MethodInfo held;
    static bool looked;
    static KeyCode[] keys;

    /// <summary>
    /// The lookup runs once. looked is set before the search, so a failed search is never retried,
    /// and down and held then stay null, which makes Key and Held report false for every key.
    /// </summary>
    static void Look()
    {
        if (looked) return;
        looked = true;
        var t = Type.GetType("UnityEngine.Input, UnityEngine.InputLegacyModule");
        down = t?.GetMethod("GetKeyDown", new[] { typeof(KeyCode) });
        held = t?.GetMethod("GetKey", new[] { typeof(KeyCode) });
    }

    internal static bool Key(KeyCode k) { Look(); return down != null && (bool)down.Invoke(null, new object[] { k }); }

    static bool Held(KeyCode k) { Look(); return held != null && (bool)held.Invoke(null, new object[] { k }); }

    static object controllers;
    static MethodInfo getJoystick;
    static bool padBroken;

    /// <summary>
    /// Returns the first joystick among Rewired indices 0 to 7, or null. If Rewired_Core is missing
    /// or any reflective step throws, padBroken latches and every later call returns null at once.
    /// </summary>
    static object Pad()
    {
        if (padBroken) return null;
        try
        {
            if (controllers == null)
            {
                var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Rewired_Core");
                controllers = asm?.GetType("Rewired.ReInput")?.GetProperty("controllers", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                getJoystick = controllers?.GetType().GetMethod("GetJoystick", new[] { typeof(int) });
                if (controllers == null || getJoystick == null) { padBroken = true; return null; }
            }
            for (int i = 0; i < 8; i++) { var j = getJoystick.Invoke(controllers, new object[] { i }); if (j != null) return j; }
        }
        catch { padBroken = true; }
        return null;
    }

    /// <summary>
    /// Cached D-pad button indices: -2 means not yet searched, -1 means searched but not found, and
    /// any other value is a button index.
    /// </summary>
    static int padL = -2, padR = -2, padU = -2, padD = -2;

    static bool PadButton(object j, string method, int i)
    {
        try { return (bool)j.GetType().GetMethod(method, new[] { typeof(int) }).Invoke(j, new object[] { i }); }
        catch { return false; }
    }

    /// <summary>
    /// Arrow keys take priority. Holding both arrows cancels to 0 and falls through to the gamepad,
    /// where the D-pad is checked before axis 0. The axis needs more than 0.7, so -0.8 gives -1 and
    /// 0.6 gives 0.
    /// </summary>
    internal static int Dir()
    {
        int k = 0;
        if (Held(KeyCode.LeftArrow)) k--;
        if (Held(KeyCode.RightArrow)) k++;
        if (k != 0) return k;
        var j = Pad();
        if (j == null) return 0;
        var t = j.GetType();
        if (padL == -2)
        {
            // These are set to -1 before the search, so a throw leaves them at -1 and the one-time
            // name search over the buttons, which ignores spaces and case, is never repeated.
            padL = padR = -1;
            try
            {
                var count = (int)(t.GetProperty("buttonCount")?.GetValue(j) ?? 0);
                var seq = t.GetProperty("Buttons")?.GetValue(j);
                var item = seq?.GetType().GetProperty("Item");
                for (int i = 0; i < count && item != null; i++)
                {
                    string name = "";
                    try { var b = item.GetValue(seq, new object[] { i }); var id = b?.GetType().GetProperty("elementIdentifier")?.GetValue(b); name = ((id?.GetType().GetProperty("name")?.GetValue(id) as string) ?? "").Replace(" ", ""); }
                    catch { }
                    if (name.Equals("D-PadLeft", StringComparison.OrdinalIgnoreCase)) padL = i;
                    if (name.Equals("D-PadRight", StringComparison.OrdinalIgnoreCase)) padR = i;
                }
            }
            catch { }
        }
        if (padL >= 0 && PadButton(j, "GetButton", padL)) return -1;
        if (padR >= 0 && PadButton(j, "GetButton", padR)) return 1;
        float a = 0; try { a = (float)t.GetMethod("GetAxisRaw", new[] { typeof(int) }).Invoke(j, new object[] { 0 }); } catch { }
        return a < -0.7f ? -1 : (a > 0.7f ? 1 : 0);
    }

    /// <summary>
    /// Up wins when both arrows are held. The gamepad fallback works like Dir but uses axis 1 with
    /// a looser threshold of 0.5, so 0.6 already counts as up.
    /// </summary>
    internal static int Vert()
    {
        if (Held(KeyCode.UpArrow)) return 1;
        if (Held(KeyCode.DownArrow)) return -1;
        var j = Pad();
        if (j == null) return 0;
        var t = j.GetType();
        if (padU == -2)
        {
            padU = padD = -1;
            try
            {
                var count = (int)(t.GetProperty("buttonCount")?.GetValue(j) ?? 0);
                var seq = t.GetProperty("Buttons")?.GetValue(j);
                var item = seq?.GetType().GetProperty("Item");
                for (int i = 0; i < count && item != null; i++)
                {
                    string name = "";
                    try { var b = item.GetValue(seq, new object[] { i }); var id = b?.GetType().GetProperty("elementIdentifier")?.GetValue(b); name = ((id?.GetType().GetProperty("name")?.GetValue(id) as string) ?? "").Replace(" ", ""); }
                    catch { }
                    if (name.Equals("D-PadUp", StringComparison.OrdinalIgnoreCase)) padU = i;
                    if (name.Equals("D-PadDown", StringComparison.OrdinalIgnoreCase)) padD = i;
                }
            }
            catch { }
        }
        if (padU >= 0 && PadButton(j, "GetButton", padU)) return 1;
        if (padD >= 0 && PadButton(j, "GetButton", padD)) return -1;
        float a = 0; try { a = (float)t.GetMethod("GetAxisRaw", new[] { typeof(int) }).Invoke(j, new object[] { 1 }); } catch { }
        return a > 0.5f ? 1 : a < -0.5f ? -1 : 0;
    }

    internal static bool PadCancel()
    {
        var j = Pad();
        return j != null && PadButton(j, "GetButtonDown", 1);
    }

    /// <summary>
    /// Returns the first key pressed this frame in KeyCode order. The candidate list is built once:
    /// it drops None and all Mouse and Joystick codes, and the Contains check removes repeats where
    /// enum names share a value.
    /// </summary>
    internal static KeyCode? AnyKey()
    {
        Look();
        if (down == null) return null;
        if (keys == null)
        {
            var list = new List<KeyCode>();
            foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
            {
                var s = k.ToString();
                if (k == KeyCode.None || s.StartsWith("Mouse") || s.StartsWith("Joystick") || list.Contains(k)) continue;
                list.Add(k);
            }
            keys = list.ToArray();
        }
        foreach (var k in keys) if (Key(k)) return k;
        return null;
    }
}

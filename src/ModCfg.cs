/*
 * Mods gathers every loaded IL2CPP plugin that has config entries, and the other methods act on
 * one entry of one Mod. KindOf decides how an entry is edited. StepBy, Press, SetText and SetKey
 * each work out a new value and hand it to Set, which assigns it, saves the file when the file
 * does not save itself, and logs the old and new values. Show, Changed and Words format entries
 * for display. Nothing is cached: each Mods call reads the chainloader again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace SoDPatch;

static class ModCfg
{
    /// <summary>
    /// One plugin's entries, as its ConfigFile enumerates them.
    /// </summary>
    internal sealed class Mod
    {
        // Kept so a change can be saved when the mod's file does not save on every set.
        public ConfigFile File;
        public string Name = "";
        public string Guid = "";
        public List<ConfigEntryBase> Entries = new List<ConfigEntryBase>();
    }

    /// <summary>
    /// Editable counts every kind but Fixed. Key entries take a pressed key through SetKey, Step
    /// entries go through StepBy or Press, and Text entries through SetText.
    /// </summary>
    internal enum Kind { Fixed, Step, Key, Text }

    // A key may belong to someone else's screen. This lists those places, empty when nothing else uses
    // it, so the caller can say which mod a key clash is against before the change rather than after.
    internal static List<string> KeyUsers(KeyCode k, ConfigEntryBase except)
    {
        var users = new List<string>();
        // None means unbound, so an unbound key never clashes.
        if (k == KeyCode.None) return users;
        foreach (var mod in Mods())
            foreach (var other in mod.Entries)
                if (other != except && other.SettingType == typeof(KeyCode) && Equals(other.BoxedValue, k))
                    users.Add(mod.Name + " (" + Words(other.Definition.Key) + ")");
        return users;
    }

    internal static List<Mod> Mods()
    {
        var list = new List<Mod>();
        // Sorted by display name, ignoring case. If enumerating a file's entries throws, the
        // entries read so far are kept, and a mod with none is left out.
        foreach (var kv in IL2CPPChainloader.Instance.Plugins.OrderBy(k => k.Value.Metadata.Name, StringComparer.OrdinalIgnoreCase))
        {
            var bp = kv.Value.Instance as BasePlugin;
            if (bp == null) continue;
            var m = new Mod { Name = kv.Value.Metadata.Name, Guid = kv.Value.Metadata.GUID, File = bp.Config };
            try { foreach (var e in bp.Config) m.Entries.Add(e.Value); } catch { }
            if (m.Entries.Count > 0) list.Add(m);
        }
        return list;
    }

    // Key codes are set by pressing a key. Bools, numbers, settings with a list of allowed values and
    // enums without a Flags attribute are stepped through. Flag enums, strings and anything else BepInEx
    // can read from text are typed in; the rest is only shown.
    internal static Kind KindOf(ConfigEntryBase e)
    {
        Type t = e.SettingType;
        if (t == typeof(KeyCode)) return Kind.Key;
        // Order matters: a string or enum with an allowed-value list is stepped through that list
        // rather than typed, because Choices is tested before the enum and string checks.
        if (t == typeof(bool) || IsNumber(t) || Choices(e) != null) return Kind.Step;
        if (t.IsEnum) return t.IsDefined(typeof(FlagsAttribute), false) ? Kind.Text : Kind.Step;
        if (t == typeof(string)) return Kind.Text;
        try { return TomlTypeConverter.CanConvert(t) ? Kind.Text : Kind.Fixed; } catch { return Kind.Fixed; }
    }

    internal static bool Editable(ConfigEntryBase e) { return KindOf(e) != Kind.Fixed; }
    internal static bool IsNumber(ConfigEntryBase e) { return IsNumber(e.SettingType); }

    static bool IsNumber(Type t)
    {
        return t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte)
            || t == typeof(float) || t == typeof(double) || t == typeof(decimal);
    }

    // Settings made with AcceptableValueList hold the allowed values as a list. The list's type differs
    // per accepted type, so this reads the property by name rather than casting.
    static object[] Choices(ConfigEntryBase e)
    {
        var acc = e.Description?.AcceptableValues;
        if (acc == null) return null;
        var prop = acc.GetType().GetProperty("AcceptableValues");
        var list = prop?.GetValue(acc) as System.Collections.IEnumerable;
        if (list == null) return null;
        var result = list.Cast<object>().ToArray();
        // An empty list gives null, so the setting is handled as if it had no list.
        return result.Length > 0 ? result : null;
    }

    static bool Range(ConfigEntryBase e, out double min, out double max)
    {
        min = max = 0;
        var acc = e.Description?.AcceptableValues;
        if (acc == null) return false;
        var t = acc.GetType();
        // Read by name like Choices, so any acceptable-value object with MinValue and MaxValue
        // counts. Bounds that are equal or reversed count as no range.
        var pMin = t.GetProperty("MinValue")?.GetValue(acc);
        var pMax = t.GetProperty("MaxValue")?.GetValue(acc);
        if (pMin == null || pMax == null) return false;
        try { min = Convert.ToDouble(pMin); max = Convert.ToDouble(pMax); } catch { return false; }
        return max > min;
    }

    static bool IsWhole(Type t)
    {
        return t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte);
    }

    // One step in either direction from the current value, null when there is nothing to step to.
    // Bools flip, lists of allowed values and enums wrap around, and a ranged number steps by a tenth
    // of its range within it. An unbounded number steps by 1 when whole, otherwise by 10, 1 or 0.1
    // depending on its size.
    static object Step(ConfigEntryBase e, int dir)
    {
        Type t = e.SettingType;
        object v = e.BoxedValue;
        if (t == typeof(bool)) return !(bool)v;
        var choices = Choices(e);
        if (choices != null)
        {
            // A value missing from the list gives -1, so a forward step lands on the first choice.
            // The double modulo keeps a backward step positive: with 3 choices at index 0, ((0 -
            // 1) % 3 + 3) % 3 is 2, the last.
            int i = Array.FindIndex(choices, c => Equals(c, v));
            return choices[((i + dir) % choices.Length + choices.Length) % choices.Length];
        }
        if (t.IsEnum)
        {
            var all = Enum.GetValues(t);
            int i = Array.IndexOf(all, v);
            return all.GetValue(((i + dir) % all.Length + all.Length) % all.Length);
        }
        if (!IsNumber(t)) return null;
        double cur = Convert.ToDouble(v);
        double lo, hi;
        bool ranged = Range(e, out lo, out hi);
        // Examples: an int in 0..100 steps by 10, an int in 0..15 by 1 and a float in 0..1 by 0.1.
        // An unbounded float at 250 steps by 10, at 50 by 1 and at 5 by 0.1.
        double step = ranged ? (IsWhole(t) ? Math.Max(1, Math.Round((hi - lo) <= 20 ? 1 : (hi - lo) / 10)) : (hi - lo) / 10)
            : IsWhole(t) ? 1 : (Math.Abs(cur) >= 100 ? 10 : Math.Abs(cur) >= 10 ? 1 : 0.1);
        double next = cur + dir * step;
        // Rounding to four places after clamping removes float error, so 0.1 + 0.2 gives 0.3. At a
        // limit the clamped value equals the current one, so null comes back and nothing is set.
        if (ranged) next = Math.Max(lo, Math.Min(hi, next));
        next = IsWhole(t) ? Math.Round(next) : Math.Round(next, 4);
        // ChangeType turns the double back into the setting's own type using the invariant
        // culture. A step past the type's own limits, such as a byte below 0, overflows there and
        // is refused like a step at a range's limit.
        try { return next == cur ? null : Convert.ChangeType(next, t, System.Globalization.CultureInfo.InvariantCulture); }
        catch (OverflowException) { return null; }
    }

    // One step up or down, written and logged by Set.
    internal static bool StepBy(Mod m, ConfigEntryBase e, int dir)
    {
        object next = Step(e, dir);
        // A null step means no change, so nothing is written and false comes back.
        return next != null && Set(m, e, next);
    }

    // Typed text, converted the way BepInEx reads it from the file. Text that does not convert, or a
    // value outside what the setting allows, is refused with a reason.
    internal static bool SetText(Mod m, ConfigEntryBase e, string text, out string why)
    {
        why = "";
        object value;
        // Null text throws inside the try too, so it gets the same refusal.
        try { value = TomlTypeConverter.ConvertToValue(text.Trim(), e.SettingType); }
        catch { why = "That is not a valid value here."; return false; }
        var acc = e.Description?.AcceptableValues;
        // IsValid checks the converted value against the setting's range or allowed list.
        if (acc != null && !acc.IsValid(value)) { why = "That value is outside what this setting allows."; return false; }
        return Set(m, e, value);
    }

    internal static bool SetKey(Mod m, ConfigEntryBase e, KeyCode k)
    {
        // No clash check is made here; KeyUsers is the separate query for that.
        return Set(m, e, k);
    }

    /// <summary>
    /// Unlike Step, always moves forward and wraps at the end. It gives null for a number without a
    /// range, so Press leaves that number alone.
    /// </summary>
    static object Next(ConfigEntryBase e)
    {
        Type t = e.SettingType;
        object v = e.BoxedValue;
        if (t == typeof(bool)) return !(bool)v;
        var choices = Choices(e);
        if (choices != null)
        {
            int i = Array.FindIndex(choices, c => Equals(c, v));
            return choices[(i + 1) % choices.Length];
        }
        if (t.IsEnum)
        {
            var all = Enum.GetValues(t);
            int i = Array.IndexOf(all, v);
            return all.GetValue((i + 1) % all.Length);
        }
        if (Range(e, out double lo, out double hi))
        {
            double cur = Convert.ToDouble(v);
            double step = IsWhole(t) ? Math.Max(1, Math.Round((hi - lo) <= 20 ? 1 : (hi - lo) / 10)) : (hi - lo) / 10;
            // Example for a float in 0..1 stepping by 0.1: from 0.95 the sum 1.05 is past 1.001
            // and wraps to 0. An int in 0..10 at 10 becomes 11 and wraps to 0.
            double next = cur + step;
            // A step that only just passes the top lands on it; one well past it wraps to the bottom.
            if (next > hi + step * 0.01) next = lo;
            else if (next > hi) next = hi;
            next = IsWhole(t) ? Math.Round(next) : Math.Round(next, 4);
            return Convert.ChangeType(next, t, System.Globalization.CultureInfo.InvariantCulture);
        }
        return null;
    }

    internal static bool Press(Mod m, ConfigEntryBase e)
    {
        object next = Next(e);
        if (next == null) return false;
        return Set(m, e, next);
    }

    static bool Set(Mod m, ConfigEntryBase e, object next)
    {
        // Read before the change, so the log shows old -> new.
        string was = Show(e);
        try
        {
            e.BoxedValue = next;
            // When the file saves on every set, the assignment has already saved it; otherwise
            // Save writes it now. An exception from either is logged with the entry's section and
            // key, and false is returned.
            if (!m.File.SaveOnConfigSet) m.File.Save();
        }
        catch (Exception ex)
        {
            Plugin.L.LogWarning($"[MODSET] {m.Guid} {e.Definition.Section}/{e.Definition.Key}: could not save ({ex.Message})");
            return false;
        }
        Plugin.Info($"[MODSET] {m.Guid} {e.Definition.Section}/{e.Definition.Key}: {was} -> {Show(e)}");
        return true;
    }

    internal static string Show(ConfigEntryBase e)
    {
        object v = e.BoxedValue;
        if (v is bool b) return b ? "On" : "Off";
        // Floats and doubles show up to three decimals with a dot in any culture: 0.5f shows 0.5
        // and 2.0 shows 2.
        if (v is float f) return f.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        if (v is double d) return d.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        string s;
        // Other values use their serialized file form. An empty result shows "(empty)", and
        // anything over 40 characters is cut to 40 plus "...".
        try { s = e.GetSerializedValue(); } catch { s = v?.ToString() ?? ""; }
        if (s.Length == 0) return "(empty)";
        return s.Length <= 40 ? s : s.Substring(0, 40) + "...";
    }

    internal static bool Changed(ConfigEntryBase e)
    {
        // Equals on the boxed values compares values, so an int 5 equals a default of 5; any
        // exception counts as unchanged.
        try { return !Equals(e.BoxedValue, e.DefaultValue); } catch { return false; }
    }

    internal static string Words(string key)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < key.Length; i++)
        {
            char c = key[i];
            // A space goes before a capital that follows a lower-case letter, or before the last
            // capital of a run when a lower-case letter follows it. So "OpenMenu" gives "Open
            // Menu" and "UIScale" gives "UI Scale". Underscores become spaces.
            if (i > 0 && char.IsUpper(c) && (char.IsLower(key[i - 1]) || (i + 1 < key.Length && char.IsLower(key[i + 1]) && char.IsUpper(key[i - 1]))))
                sb.Append(' ');
            sb.Append(c == '_' ? ' ' : c);
        }
        return sb.ToString();
    }
}

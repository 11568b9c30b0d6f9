/*
 * Keeps HUD markers in step with the phones that are ringing. Frame is meant to run every frame:
 * it moves the existing markers each time, and four times a second it rebuilds the wanted set from
 * the active calls. On that check it drops markers whose phone stopped and makes new ones on a
 * layer stretched over the HUD. The markers live in shown, keyed by the phone's interactable id,
 * which is the state Place, Drop and ClearAll share. Markers are HUD elements placed from viewport
 * coordinates, so nothing in the world hides them.
 */
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

// Markers over ringing phones with one pulsing bell each, shown through walls.

namespace SoDPatch;

internal static class RingingPhones
{
    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<bool> OnlyForMe = null!;
    /// <summary>
    /// Maps a phone's interactable id to the marker's fixed world point and its UI element; entries
    /// are added only in Frame and removed only through Drop or when Place finds the layer gone.
    /// </summary>
    private static readonly Dictionary<int, (Vector3 at, RectTransform el)> shown = new();

    internal static void Apply(BasePlugin plugin)
    {
        Enabled = plugin.Config.Bind("RingingPhones", "MarkRingingPhones", true,
            "Show a marker, visible through walls, over any phone while it rings (home, work and "
            + "street phones). It goes away once the call is answered or stops.");
        TestCalls = plugin.Config.Bind("RingingPhones", "TestCallEntries", false,
            "Quick Menu entries that ring the nearest phone with a test call, for you or for "
            + "someone else. For checking the markers.");
        OnlyForMe = plugin.Config.Bind("RingingPhones", "OnlyCallsForMe", true,
            "Mark only calls meant for you (killers, kidnappers, clients and other callers who ask "
            + "for you). Off marks every ringing phone in the city.");
        // Turning the option off clears markers at once instead of waiting for the next
        // quarter-second check in Frame; turning it on needs nothing here, since Frame picks the
        // calls up on its own.
        Enabled.SettingChanged += (_, _) =>
    {
        if (!Enabled.Value)
        {
            ClearAll();
        }
    };
    }

    internal static void Toggle()
    {
        // Setting the config value raises SettingChanged, so switching off here also clears the
        // markers.
        Enabled.Value = !Enabled.Value;
    }

    // For checking the markers: ring the phone nearest the player from another phone.

    internal static ConfigEntry<bool> TestCalls = null!;

    /// <summary>
    /// Rings the phone closest to the player from another phone, with a random citizen as caller
    /// and either the player or a random citizen as receiver; any exception is logged as a warning
    /// and nothing rings.
    /// </summary>
    internal static void TestCall(bool forMe)
    {
        try
        {
            Player? me = Player.Instance;
            CityData? city = CityData.Instance;
            TelephoneController? ring = TelephoneController.Instance;
            if (me == null || city == null || ring == null || city.phoneDictionary == null)
            {
                return;
            }

            Telephone? near = null, other = null;
            // Distances are compared squared to skip square roots; best stays at MaxValue when no
            // phone has an interactable.
            float best = float.MaxValue;
            Il2CppSystem.Collections.Generic.Dictionary<int, Telephone>.Enumerator e1 = city.phoneDictionary.GetEnumerator();
            while (e1.MoveNext())
            {
                Telephone p = e1.Current.Value;
                if (p?.interactable == null)
                {
                    continue;
                }
                float d = (p.interactable.wPos - me.transform.position).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    near = p;
                }
            }
            // The calling phone is the first one in enumeration order that is not the nearest.
            Il2CppSystem.Collections.Generic.Dictionary<int, Telephone>.Enumerator e2 = city.phoneDictionary.GetEnumerator();
            while (e2.MoveNext())
            {
                Il2CppSystem.Collections.Generic.KeyValuePair<int, Telephone> pair = e2.Current;
                if (pair.Value != null && pair.Value != near)
                {
                    other = pair.Value;
                    break;
                }
            }

            Il2CppSystem.Collections.Generic.List<Citizen>? people = city.citizenDirectory;
            // Caller and non-player receiver are drawn independently, so they can be the same
            // citizen.
            if (near == null || other == null || people == null || people.Count < 2)
            {
                return;
            }
            System.Random rnd = new();
            Human caller = people[rnd.Next(people.Count)];
            Human receiver = forMe ? me : people[rnd.Next(people.Count)];
            TelephoneController.CallSource from = new(TelephoneController.CallType.Message, "");
            ring.CreateNewCall(other, near, caller, receiver, from, 0.1f, false);
            // best is a squared distance, so a value of 400 is logged as 20 m.
            Plugin.Info($"[RINGPHONE] test call to {near.numberString} for {(forMe ? "the player" : "someone else")}, {Mathf.Sqrt(best):0} m away");
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning("[RINGPHONE] test call " + e.Message);
        }
    }

    private static float next;

    /// <summary>
    /// Place runs on every call so markers follow the camera and pulse smoothly; the call scan
    /// below runs at most every 0.25 s of unscaled time, so it keeps that pace when time is scaled
    /// or paused.
    /// </summary>
    internal static void Frame()
    {
        Place();

        if (Time.unscaledTime < next)
        {
            return;
        }
        next = Time.unscaledTime + 0.25f;

        SessionData? session = SessionData.Instance;
        // While the feature is off or no game is running, every check removes whatever markers
        // remain.
        if (!Enabled.Value || session == null || !session.startedGame || Player.Instance == null)
        {
            ClearAll();
            return;
        }
        TelephoneController? calls = TelephoneController.Instance;
        if (calls == null || calls.activeCalls == null)
        {
            ClearAll();
            return;
        }

        // Collect the phones that are ringing.
        Dictionary<int, Telephone> want = new();
        // Keyed by interactable id, so two calls ringing the same phone give one marker; only the
        // receiving phone toNS is marked.
        for (int i = 0; i < calls.activeCalls.Count; i++)
        {
            TelephoneController.PhoneCall? c = calls.activeCalls[i];
            if (c == null || c.state != TelephoneController.CallState.Ringing)
            {
                continue;
            }
            if (OnlyForMe.Value && !ForPlayer(c))
            {
                continue;
            }
            Telephone? phone = c.toNS;
            if (phone?.interactable != null)
            {
                want[phone.interactable.id] = phone;
            }
        }

        List<int> gone = new();
        // Removals are gathered first because Drop changes shown, which cannot be done while
        // enumerating it.
        foreach (KeyValuePair<int, (Vector3 at, RectTransform el)> s in shown)
        {
            if (!want.ContainsKey(s.Key))
            {
                gone.Add(s.Key);
            }
        }
        foreach (int id in gone)
        {
            Drop(id);
        }

        foreach (KeyValuePair<int, Telephone> w in want)
        {
            if (shown.ContainsKey(w.Key))
            {
                continue;
            }
            // If the HUD layer cannot be made yet, the remaining phones wait for a later check;
            // Place has already run at the top.
            if (!EnsureCanvas())
            {
                return;
            }

            // The point is fixed when the marker is made, a quarter unit above the phone's
            // position at that moment.
            Vector3 at = w.Value.interactable.wPos + Vector3.up * 0.25f;
            GameObject go = new("RingingPhone" + w.Key);
            RectTransform el = go.AddComponent<RectTransform>();
            el.SetParent(canvasRt!, false);
            el.sizeDelta = new Vector2(40, 40);
            Image img = go.AddComponent<Image>();
            // Not a raycast target, so the marker never takes clicks meant for the HUD.
            img.raycastTarget = false;
            if (icon != null)
            {
                img.sprite = icon;
                img.preserveAspect = true;
                img.color = new Color(1f, 0.85f, 0.3f, 0.95f);
            }
            else
            {
                // Without the game's telephone sprite the marker is a plain tinted 40 by 40
                // square.
                img.color = new Color(1f, 0.85f, 0.3f, 0.8f);
            }
            shown[w.Key] = (at, el);

            // Only the first 20 markers made are logged.
            if (logged++ < 20)
            {
                Plugin.Info($"[RINGPHONE] marked {w.Value.numberString} at {at} (icon {(icon != null ? "game" : "plain")})");
            }
        }

        // Places the new markers at once, so they do not show for a frame at their default spot.
        Place();
    }

    /// <summary>
    /// A call counts as the player's when either the receiver object's humanID or the receiver id
    /// matches the player; no player or any exception counts as not the player's.
    /// </summary>
    private static bool ForPlayer(TelephoneController.PhoneCall c)
    {
        try
        {
            Player? me = Player.Instance;
            if (me == null)
            {
                return false;
            }
            if (c.intendedReceiverNS != null && c.intendedReceiverNS.humanID == me.humanID)
            {
                return true;
            }
            return c.intendedReceiver == me.humanID;
        }
        catch
        {
            return false;
        }
    }

    private static int logged;

    private static void Place()
    {
        if (shown.Count == 0 || canvasRt == null)
        {
            return;
        }
        // canvasGo compares as null once Unity has destroyed it, while canvasRt still holds a
        // reference; the elements were destroyed with it, so only the map entries are removed
        // instead of going through Drop.
        if (canvasGo == null)
        {
            // The layer died with the scene. Forget the phones so they are drawn again on it.
            canvasRt = null;
            foreach (int id in new List<int>(shown.Keys))
            {
                shown.Remove(id);
            }
            return;
        }

        Camera? cam = Camera.main;
        if (cam == null)
        {
            return;
        }
        // Scale swings between 0.88 and 1.12, one cycle about every 0.79 s (2π / 8).
        float pulse = 1f + 0.12f * Mathf.Sin(Time.unscaledTime * 8f);

        foreach (KeyValuePair<int, (Vector3 at, RectTransform el)> s in shown)
        {
            RectTransform el = s.Value.el;
            if (el == null)
            {
                continue;
            }
            Vector3 sp = cam.WorldToViewportPoint(s.Value.at);
            // A positive z means the point is in front of the camera; markers behind it are hidden
            // rather than drawn mirrored.
            bool onScreen = sp.z > 0f;
            if (el.gameObject.activeSelf != onScreen)
            {
                el.gameObject.SetActive(onScreen);
            }
            if (!onScreen)
            {
                continue;
            }
            // Clamping pins a marker for a phone in front but off to the side to the screen edge;
            // with both anchors on the viewport point and a zero anchored position, (0.5, 0.5)
            // puts the marker at screen centre.
            Vector2 p = new(Mathf.Clamp01(sp.x), Mathf.Clamp01(sp.y));
            el.anchorMin = p;
            el.anchorMax = p;
            el.anchoredPosition = Vector2.zero;
            el.localScale = new Vector3(pulse, pulse, 1f);
        }
    }

    private static GameObject? canvasGo;
    private static RectTransform? canvasRt;
    private static Sprite? icon;
    private static bool iconLooked;

    /// <summary>
    /// Makes the marker layer on first need and again after it is destroyed; returns false while
    /// the game's HUD canvas is missing, so Frame tries again on a later check.
    /// </summary>
    private static bool EnsureCanvas()
    {
        if (canvasGo != null && canvasRt != null)
        {
            return true;
        }
        try
        {
            RectTransform? parent = InterfaceControls.Instance?.hudCanvasRect;
            if (parent == null)
            {
                return false;
            }
            canvasGo = new GameObject("SoDPatchRingingPhones");
            canvasRt = canvasGo.AddComponent<RectTransform>();
            canvasRt.SetParent(parent, false);
            // Stretched over the whole HUD rect with zero offsets, so viewport fractions map
            // straight onto it.
            canvasRt.anchorMin = Vector2.zero;
            canvasRt.anchorMax = Vector2.one;
            canvasRt.offsetMin = Vector2.zero;
            canvasRt.offsetMax = Vector2.zero;
            // As the last sibling the layer draws over the HUD's other children.
            canvasRt.SetAsLastSibling();
            // The sprite is searched for once; a null result is kept too, and the markers then
            // stay plain.
            if (!iconLooked)
            {
                iconLooked = true;
                icon = FindIcon();
            }
            return true;
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning("[RINGPHONE] layer " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns the sprite of the first telephone entry in the game's icon list, or null when there
    /// is none or the lookup throws.
    /// </summary>
    private static Sprite? FindIcon()
    {
        try
        {
            Il2CppSystem.Collections.Generic.List<InterfaceControls.IconConfig>? reference = InterfaceControls.Instance?.iconReference;
            if (reference == null)
            {
                return null;
            }
            for (int i = 0; i < reference.Count; i++)
            {
                InterfaceControls.IconConfig? c = reference[i];
                if (c != null && c.iconType == InterfaceControls.Icon.Telephone)
                {
                    return c.sprite;
                }
            }
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning("[RINGPHONE] icon " + e.Message);
        }
        return null;
    }

    private static void Drop(int id)
    {
        if (!shown.TryGetValue(id, out (Vector3 at, RectTransform el) s))
        {
            return;
        }
        // The entry is removed before the element is destroyed, so a failing Destroy still leaves
        // shown without it.
        shown.Remove(id);
        try
        {
            if (s.el != null)
            {
                UnityEngine.Object.Destroy(s.el.gameObject);
            }
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning("[RINGPHONE] remove " + e.Message);
        }
    }

    private static void ClearAll()
    {
        if (shown.Count == 0)
        {
            return;
        }
        // Keys are copied first because Drop removes entries from shown.
        foreach (int id in new List<int>(shown.Keys))
        {
            Drop(id);
        }
    }
}

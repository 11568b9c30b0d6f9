/*
 * Hooks four input field events with postfixes that act only when the field is the search field of
 * a passcodes list. A press or click selects and activates the field if it lacks focus, then turns
 * on the game's typing mode, and selection turns typing mode on as well. Deselection turns typing
 * mode off only when this code switched it on, which weSetTyping tracks. Diagnostics go through
 * Log, capped at 40 lines.
 */
using HarmonyLib;
using System;
using UnityEngine.EventSystems;
using TMPro;

// The search box of the passcodes list did not always take the keyboard. The focus is taken
// when the box is pressed, and typing mode is switched on while it is in use.

namespace SoDPatch;

internal static class SearchBoxFocus
{
    /// <summary>
    /// Postfixes are found on this class by name, so renaming Down, Click, Selected or Deselected
    /// breaks that hook; a hook that cannot be found or applied is only logged.
    /// </summary>
    internal static void Apply(Harmony h)
    {
        Type box = typeof(TMP_InputField);
        Try(h, AccessTools.Method(box, "OnPointerDown"), "Down");
        Try(h, AccessTools.Method(box, "OnPointerClick"), "Click");
        Try(h, AccessTools.Method(box, "OnSelect"), "Selected");
        Try(h, AccessTools.Method(box, "OnDeselect"), "Deselected");
    }

    private static void Try(Harmony h, System.Reflection.MethodInfo? m, string post)
    {
        if (m == null)
        {
            Plugin.L.LogWarning($"[SEARCHBOX] hook not found for {post}");
            return;
        }
        try
        {
            h.Patch(m, postfix: new HarmonyMethod(typeof(SearchBoxFocus), post));
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning($"[SEARCHBOX] hook {post} {e.Message}");
        }
    }

    private static int logs;
    /// <summary>
    /// True only while typing mode is on because Typing switched it on.
    /// </summary>
    private static bool weSetTyping;

    // A box belongs to a passcodes list when the PasscodesController above it holds it as
    // its search field.

    private static PasscodesController? ListOf(TMP_InputField box)
    {
        try
        {
            PasscodesController? p = box.GetComponentInParent<PasscodesController>();
            // Compares native pointers, so two wrapper objects for the same field still match.
            return p != null && p.searchInputField != null && p.searchInputField.Pointer == box.Pointer
                ? p : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds a one-line focus summary for the log; if reading the event system fails, the
    /// selection is reported as none.
    /// </summary>
    private static string State(TMP_InputField box)
    {
        string sel = "none";
        try
        {
            UnityEngine.GameObject? s = EventSystem.current?.currentSelectedGameObject;
            if (s != null)
            {
                sel = s.name;
            }
        }
        catch
        {
        }
        return $"focused {box.isFocused}, interactable {box.IsInteractable()}, selected '{sel}', typing mode {InterfaceController.Instance?.playerTextInputActive}";
    }

    private static void Log(string s)
    {
        if (logs++ < 40)
        {
            Plugin.Info("[SEARCHBOX] " + s);
        }
    }

    private static void Down(TMP_InputField __instance)
    {
        Focus(__instance, "pressed");
    }

    private static void Click(TMP_InputField __instance)
    {
        Focus(__instance, "clicked");
    }

    private static void Focus(TMP_InputField box, string how)
    {
        try
        {
            PasscodesController? list = ListOf(box);
            if (list == null)
            {
                return;
            }
            Log((list.isMini ? "small list" : "list") + " box " + how + ": " + State(box));
            // Only an unfocused box is pushed, first selected in the event system and then
            // activated; typing mode is switched on either way.
            if (!box.isFocused)
            {
                try
                {
                    EventSystem.current?.SetSelectedGameObject(box.gameObject);
                }
                catch
                {
                }
                box.ActivateInputField();
                Log("focused by hand: " + State(box));
            }
            Typing(true);
        }
        catch (Exception e)
        {
            Log("click " + e.Message);
        }
    }

    private static void Selected(TMP_InputField __instance)
    {
        try
        {
            if (ListOf(__instance) != null)
            {
                Typing(true);
                Log("box selected: " + State(__instance));
            }
        }
        catch (Exception e)
        {
            Log("select " + e.Message);
        }
    }

    private static void Deselected(TMP_InputField __instance)
    {
        try
        {
            if (ListOf(__instance) == null)
            {
                return;
            }
            Log("box let go: " + State(__instance));
            if (weSetTyping)
            {
                weSetTyping = false;
                InterfaceController.Instance?.SetPlayerTextInput(false);
            }
        }
        catch (Exception e)
        {
            Log("deselect " + e.Message);
        }
    }

    /// <summary>
    /// Does nothing when the mode already matches, so weSetTyping stays false when the game turned
    /// typing on itself, and a later deselect leaves that setting alone.
    /// </summary>
    private static void Typing(bool on)
    {
        InterfaceController? ctl = InterfaceController.Instance;
        if (ctl == null || ctl.playerTextInputActive == on)
        {
            return;
        }
        ctl.SetPlayerTextInput(on);
        weSetTyping = on;
    }
}

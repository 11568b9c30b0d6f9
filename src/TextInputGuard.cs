/*
 * Polls the game's typing-mode switch from the per-frame ticker and turns it off once it has
 * stayed on with nothing to type into. Checks run at most every quarter second of unscaled time,
 * and stuckSince holds when the idle-but-on state was first seen.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;

namespace SoDPatch
{
    // The game's playerTextInputActive is a single switch that says "the keyboard
    // is being typed into", and everything keyboard-only hangs off it. Some ways of
    // closing a text box leave it on, so the game keeps waiting for text that is no
    // longer being asked for. The switch is turned off once no text box is focused,
    // no desktop or computer is in use, and it has stayed that way a while.
    internal static class TextInputGuard
    {
        private static float nextCheck;
        /// <summary>
        /// -1 means no stuck state is being timed; any check that finds typing mode off or in real
        /// use resets it.
        /// </summary>
        private static float stuckSince = -1f;
        private static int logs;

        internal static void Frame()
        {
            // four times a second is plenty
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 0.25f;

            InterfaceController ic = InterfaceController.Instance;
            if (ic == null || !ic.playerTextInputActive) { stuckSince = -1f; return; }

            // still typing somewhere: a focused box, or the desktop or a computer in use
            bool typing = false;
            // A failing UI lookup leaves typing false rather than ending the check.
            try
            {
                GameObject s = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
                TMP_InputField f = s != null ? s.GetComponent<TMP_InputField>() : null;
                typing = f != null && f.isFocused;
            }
            catch { }
            Player p = Player.Instance;
            bool busy = typing || ic.desktopMode
                || (p != null && p.computerInteractable != null);
            if (busy) { stuckSince = -1f; return; }

            // it has to stay stuck for a moment, so a window that simply takes its box
            // down a frame or two behind closing again is left alone
            if (stuckSince < 0f) { stuckSince = Time.unscaledTime; return; }
            // With checks every 0.25 s, a state first seen at time t is cleared on the check at t
            // + 0.75 s, the third one after.
            if (Time.unscaledTime - stuckSince < 0.75f) return;
            stuckSince = -1f;
            ic.SetPlayerTextInput(false);
            if (logs++ < 20)
                Plugin.Info("[TEXTINPUT] the game was still in typing mode with no text box in use: cleared, controller back");
        }
    }
}

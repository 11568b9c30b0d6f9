/*
 * A Unity component whose Update calls the per-frame tasks in a fixed order every frame. All tasks
 * share one error counter, so after 30 logged failures in total further ones go unreported.
 */
using System;
using UnityEngine;

namespace SoDPatch
{
    // Runs on the game's own Update, every drawn frame, each part on its own so one
    // that fails does not stop the others
    public class FrameTicker : MonoBehaviour
    {
        static int errors;

        /// <summary>
        /// The pointer constructor lets Il2CppInterop wrap the native object when the component is
        /// created on the game side.
        /// </summary>
        public FrameTicker(IntPtr ptr) : base(ptr) { }

        void Update()
        {
            // Lift handling runs first each frame and the typing-mode guard last.
            try { Elevators.Frame(); }
            catch (Exception e) { if (errors++ < 30) Plugin.L.LogWarning("[LIFT] " + e.Message); }

            try { Decor.Frame(); }
            catch (Exception e) { if (errors++ < 30) Plugin.L.LogWarning("[DECOR] " + e.Message); }

            try { DialogSkip.Frame(); }
            catch (Exception e) { if (errors++ < 30) Plugin.L.LogWarning("[DIALOGSKIP] " + e.Message); }

            try { KnockHurry.Frame(); }
            catch (Exception e) { if (errors++ < 30) Plugin.L.LogWarning("[KNOCK] " + e.Message); }

            try { Unstuck.Frame(); }
            catch (Exception e) { if (errors++ < 30) Plugin.L.LogWarning("[UNSTUCK] " + e.Message); }

            try { RingingPhones.Frame(); }
            catch (Exception e) { if (errors++ < 30) Plugin.L.LogWarning("[RINGPHONE] " + e.Message); }

            // typing mode left on with no text box in use
            try { TextInputGuard.Frame(); }
            catch (Exception e) { if (errors++ < 30) Plugin.L.LogWarning("[TEXTINPUT] " + e.Message); }
        }
    }
}

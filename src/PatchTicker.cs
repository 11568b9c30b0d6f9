/*
 * A Unity component that wakes every two seconds and runs each periodic task through Run, which
 * logs and swallows that task's exception so the others still run.
 */
using System;
using UnityEngine;

namespace SoDPatch
{
    // Runs the slower patch work every two seconds on the game's own thread; while no
    // game is under way, the per-load state is reset instead.
    public class PatchTicker : MonoBehaviour
    {
        static int errors;
        float next;

        public PatchTicker(IntPtr ptr) : base(ptr) { }

        void Update()
        {
            // Unscaled time keeps the interval steady while the game's time scale is slowed or
            // stopped.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 2f;
            Run("DOORNUM", ApartmentNumbers.Tick);
            Run("LOADWATCH", LoadWatch.Tick);
            SessionData s = SessionData.Instance;
            // Door numbers run even before a game starts; every other task needs a started session
            // and a player.
            if (s == null || !s.startedGame || Player.Instance == null) { StablePasswords.NewLoad(); ItemClipping.NewSession(); return; }
            Run("MURDERPAUSE", MurderPause.Tick);
            Run("MURDERWATCH", MurderWatch.Tick);
            Run("PASSCODES", KnownPasswords.Tick);
            Run("PASSWORDS", StablePasswords.Tick);
            Run("REMINDERS", Reminders.Tick);
            Run("BEDROLL", Bedrolls.Tick);
            Run("CLIP", ItemClipping.Tick);
            Run("HISTORY", History.Tick);
        }

        static void Run(string tag, Action a)
        {
            // The shared count caps warnings at 30 across all tasks together.
            try { a(); }
            catch (Exception e) { if (errors++ < 30) Plugin.L.LogWarning("[" + tag + "] " + e.GetType().Name + " " + e.Message); }
        }
    }
}

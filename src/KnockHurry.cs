/*
 * Tracks the player's knocks on each door and, on a repeated knock, finds the first able resident
 * at home whose AI holds the answer-door goal, then records a Hurry for that resident's
 * controller. The knock hook and the goal priority hook share the hurried table. The knock creates
 * the entry and may force an immediate priority update and AI tick. The priority hook then adds a
 * fixed boost to that one goal until the entry expires. Frame keeps the run flags set on the
 * goal's actions and drops entries whose goal is gone or whose time has run out.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace SoDPatch
{
    // Knock again to make the answer come. When the player knocks repeatedly, the
    // resident holding the answer-door goal gets that goal raised above the others
    // from a set knock in a row, and from a later one runs to the door. When the
    // usual one is out of action, another able resident answers instead.
    internal static class KnockHurry
    {
        /// <summary>
        /// Added on top of the priority the game's own calculation has just set, so the hurried
        /// goal rises well above goals whose priorities stay below this margin.
        /// </summary>
        private const float Boost = 1000f;
        /// <summary>
        /// Seconds of unscaled time allowed between two knocks on the same door for them to count
        /// as in a row; a longer gap starts the count at one again.
        /// </summary>
        private const float Window = 45f;
        /// <summary>
        /// Seconds a hurry entry lives after the knock that made it; after that the boost stops and
        /// Frame drops the entry.
        /// </summary>
        private const float Keep = 90f;

        private static ConfigEntry<bool> on;
        private static ConfigEntry<bool> nextUp;
        private static ConfigEntry<int> interruptFrom;
        private static ConfigEntry<int> runFrom;

        /// <summary>
        /// Knock streak for one door, keyed in doors by the door's native pointer: the number of
        /// knocks in a row and the unscaled time of the latest one.
        /// </summary>
        private class Knocks
        {
            public int count;
            public float last;
        }

        /// <summary>
        /// What one knock decided for one resident: the goal to push, whether it outranks the rest,
        /// whether its actions are forced to run, and the unscaled time when this ends.
        /// </summary>
        private class Hurry
        {
            public NewAIGoal goal;
            public bool interrupt;
            public bool run;
            public float until;
            public string who = "";
        }

        /// <summary>
        /// Both tables are keyed by native pointers; hurried holds at most one entry per AI
        /// controller, so a newer knock replaces the older entry.
        /// </summary>
        private static readonly Dictionary<IntPtr, Knocks> doors = new Dictionary<IntPtr, Knocks>();
        private static readonly Dictionary<IntPtr, Hurry> hurried = new Dictionary<IntPtr, Hurry>();
        private static float nextCheck;
        /// <summary>
        /// One counter shared by every log call here; each call logs only while the counter is
        /// below its own cap, so logging stops after a few dozen events.
        /// </summary>
        private static int logs;

        internal static void Apply(Harmony h, BasePlugin plugin)
        {
            on = plugin.Config.Bind("Doors", "KnockHurry", true,
                "Knocking again makes the person coming to the door stop what they are doing, and knocking on makes them run.");
            interruptFrom = plugin.Config.Bind("Doors", "InterruptFromKnock", 2,
                "From this knock in a row, the person who answers drops what they are doing.");
            runFrom = plugin.Config.Bind("Doors", "RunFromKnock", 3,
                "From this knock in a row, the person who answers runs to the door.");
            nextUp = plugin.Config.Bind("Doors", "NextResidentAnswers", true,
                "When the one who would answer the door is knocked out or tied up, another resident at home comes instead.");
            // With both features off, no hook is installed at all.
            if (!on.Value && !nextUp.Value) return;

            var onKnock = AccessTools.Method(typeof(NewAddress), "OnDoorKnockByActor");
            var priority = AccessTools.Method(typeof(NewAIGoal), "UpdatePriority");
            // If either game method is missing, neither hook is installed.
            if (onKnock == null || priority == null) { Plugin.L.LogWarning("[KNOCK] hooks not found"); return; }
            h.Patch(onKnock, postfix: new HarmonyMethod(typeof(KnockHurry), nameof(Knocked)));
            h.Patch(priority, postfix: new HarmonyMethod(typeof(KnockHurry), nameof(Priority)));
            Plugin.Info($"[KNOCK] hurry on: drop everything from knock {interruptFrom.Value}, run from knock {runFrom.Value}");
        }

        /// <summary>
        /// Postfix on the knock handler; only knocks by the player count. With the defaults 2 and
        /// 3, the first knock only notes the resident as coming. A second knock within 45 s boosts
        /// the goal and re-evaluates the AI at once, and a third also sets the goal's actions to
        /// run.
        /// </summary>
        private static void Knocked(NewAddress __instance, NewDoor dc, float urgency, Actor byWho)
        {
            try
            {
                if (byWho == null || (byWho.TryCast<Player>() == null)) return;
                if (dc == null || __instance == null) return;
                float now = Time.unscaledTime;
                // A first knock, or one more than Window seconds after the previous one, starts a
                // fresh streak.
                if (!doors.TryGetValue(dc.Pointer, out Knocks k) || now - k.last > Window)
                {
                    k = new Knocks();
                    doors[dc.Pointer] = k;
                }
                k.count++;
                k.last = now;

                var wanted = RoutineControls.Instance?.answerDoorGoal;
                var cast = __instance.currentOccupants;
                string standIn = nextUp.Value ? StandIn(__instance, dc, byWho, wanted) : "";
                if (!on.Value) { if (standIn != "" && logs++ < 40) Plugin.Info("[KNOCK] at " + __instance.name + ":" + standIn); return; }

                string msg = "nobody coming";
                // Only the first able occupant found holding the answer-door goal is hurried; the
                // break after it ends the loop.
                for (int i = 0; cast != null && wanted != null && i < cast.Count; i++)
                {
                    var npc = cast[i];
                    var ctrl = npc?.ai;
                    if (ctrl?.goals == null || Out(npc)) continue;
                    NewAIGoal goal = null;
                    for (int g = 0; g < ctrl.goals.Count; g++)
                    {
                        var c = ctrl.goals[g];
                        if (c?.preset != null && c.preset.Pointer == wanted.Pointer) { goal = c; break; }
                    }
                    if (goal == null) continue;
                    // A Hurry is recorded even on a first knock, when neither flag is set;
                    // Priority then ignores it and Frame only expires it.
                    var hu = new Hurry { goal = goal, interrupt = k.count >= interruptFrom.Value, run = k.count >= runFrom.Value,
                        until = now + Keep, who = npc.name };
                    hurried[ctrl.Pointer] = hu;
                    msg = hu.who + (hu.run ? " runs to the door" : (hu.interrupt ? " drops everything" : " is coming"));
                    if (hu.interrupt)
                    {
                        try
                        {
                            goal.UpdatePriority(true);           // re-read what reaction/routine need now
                            // Ticking right after the priority update lets the AI switch to the
                            // boosted goal now rather than at a later tick; a failure is logged
                            // and the knock still goes on to Run.
                            ctrl.AITick(true, true);
                        }
                        catch (Exception e) { if (logs++ < 20) Plugin.L.LogWarning("[KNOCK] tick " + e.Message); }
                    }
                    if (hu.run) Run(ctrl, hu);
                    break;
                }

                if (logs++ < 40) Plugin.Info(string.Format("[KNOCK] knock {0} at {1}, urgency {2:0.##}: {3}{4}",
                    k.count, __instance.name, urgency, msg, standIn));
            }
            catch (Exception e) { if (logs++ < 40) Plugin.L.LogWarning("[KNOCK] " + e.Message); }
        }

        /// <summary>
        /// Anyone who is not a Human, is dead, has no AI, or is knocked out or restrained counts as
        /// unable to answer; any exception also counts as out.
        /// </summary>
        private static bool Out(Actor a)
        {
            try
            {
                var h = a.TryCast<Human>();
                return h == null || h.isDead || a.ai == null || a.ai.ko || a.ai.restrained;
            }
            catch { return true; }
        }

        // when someone at home is out of action and nobody holds the answer-door goal,
        // the first able resident is sent to answer instead
        private static string StandIn(NewAddress place, NewDoor dc, Actor byWho, AIGoalPreset goalPreset)
        {
            var cast = place.currentOccupants;
            if (cast == null || goalPreset == null) return "";
            bool someoneOut = false;
            Actor spare = null;
            for (int i = 0; i < cast.Count; i++)
            {
                var npc = cast[i];
                if (npc == null) continue;
                if (Out(npc)) { someoneOut = true; continue; }
                var gs = npc.ai?.goals;
                for (int g = 0; gs != null && g < gs.Count; g++)
                    if (gs[g]?.preset != null && gs[g].preset.Pointer == goalPreset.Pointer) return ""; // one will come
                if (spare == null) spare = npc; // first able one answers
            }
            // Nobody is sent unless at least one occupant is out and an able one exists; when
            // everyone is able but none holds the goal, nothing is done.
            if (!someoneOut || spare == null) return "";
            spare.ai.AnswerDoor(dc, place, byWho);
            return " (" + spare.name + " answers instead, the usual one is out)";
        }

        /// <summary>
        /// Postfix on priority updates, so the boost lands after the game sets the priority, on
        /// every update until the entry expires. Only the exact goal recorded for that controller
        /// with interrupt set is raised. An expired entry is removed at its first update after the
        /// time runs out.
        /// </summary>
        private static void Priority(NewAIGoal __instance)
        {
            try
            {
                if (hurried.Count == 0 || __instance?.aiController == null) return;
                if (!hurried.TryGetValue(__instance.aiController.Pointer, out var hu)) return;
                if (!hu.interrupt || hu.goal.Pointer != __instance.Pointer) return;
                if (Time.unscaledTime > hu.until) { hurried.Remove(__instance.aiController.Pointer); return; }
                __instance.priority += Boost;
            }
            catch { }
        }

        /// <summary>
        /// Sets forceRun on each action the goal holds now, and on the controller's current action
        /// when that action belongs to this goal; actions added later are caught by the next Frame
        /// pass.
        /// </summary>
        private static void Run(NewAIController ai, Hurry hu)
        {
            var acts = hu.goal.actions;
            for (int i = 0; acts != null && i < acts.Count; i++) if (acts[i] != null) acts[i].forceRun = true;
            var cur = ai.currentAction;
            if (cur?.goal != null && cur.goal.Pointer == hu.goal.Pointer) cur.forceRun = true;
        }

        internal static void Frame()
        {
            // Runs its check at most once every 0.25 s of unscaled time.
            if (hurried.Count == 0 || Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 0.25f;
            // Keys are collected and removed after the loop because a Dictionary cannot be changed
            // while it is being enumerated.
            var done = new List<IntPtr>();
            foreach (var kv in hurried)
            {
                var hu = kv.Value;
                try
                {
                    var ai = hu.goal.aiController;
                    // An entry stays only while its controller exists, its time has not run out,
                    // and the same goal object is still among the controller's goals; any
                    // exception drops it too.
                    bool alive = ai != null && ai.goals != null && Time.unscaledTime < hu.until;
                    if (alive)
                    {
                        alive = false;
                        for (int g = 0; g < ai.goals.Count; g++)
                            if (ai.goals[g] != null && ai.goals[g].Pointer == hu.goal.Pointer) { alive = true; break; }
                    }
                    if (!alive) { done.Add(kv.Key); continue; }
                    if (hu.run) Run(ai, hu);
                }
                catch { done.Add(kv.Key); }
            }
            foreach (var k in done) hurried.Remove(k);
        }
    }
}

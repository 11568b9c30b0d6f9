/*
 * Adds passcodes to the player's acquired list when a note's code can be learned, either from the
 * note's own password source or from 3 to 8 digit numbers in its text that match codes of people
 * linked to the note or of their homes and workplaces. Two paths feed it: a postfix on the info
 * window's setup handles opened notes, and the NoteWatch component calls Frame every frame for
 * hovered interactables and for windows whose text appears late. Opened windows that show no code
 * yet wait in a pending list that Tick retries. Separately, a prefix and finalizer on the passcode
 * list display reverse the acquired list around the game's redraw and then reorder the rows so the
 * newest codes sit on top.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using TMPro;
using UnityEngine;

namespace SoDPatch
{
    internal static class NoteCodes
    {
        /// <summary>
        /// Bound in Apply; Frame, FromString and the list patches read them, so they are null until
        /// Apply has run.
        /// </summary>
        static ConfigEntry<bool> enabled, newestFirst, hover, initialsUnderNote;
        /// <summary>
        /// One counter shared by all logging: warnings stop once it passes 40 and info lines once
        /// it passes 200, so heavy warning traffic also uses up the info budget.
        /// </summary>
        static int logs;
        /// <summary>
        /// Preset names of non-note code holders already logged, so each name is logged only once.
        /// </summary>
        static readonly HashSet<string> skipped = new HashSet<string>();
        internal static void Frame()
        {
            SessionData sd = SessionData.Instance;
            // Outside a started game the hover set is emptied, so a new session reads every
            // interactable again.
            if (sd == null || !sd.startedGame) { if (readOnHover.Count > 0) { readOnHover.Clear(); lastLooked = IntPtr.Zero; } return; }
            // Pending window reads are retried even when hover reading is off.
            if (pending.Count > 0) Tick();
            if (!hover.Value) return;
            Interactable now = InteractionController.Instance?.currentLookingAtInteractable?.interactable;
            IntPtr p = now == null ? IntPtr.Zero : now.Pointer;
            // The same target looked at over many frames is handled only on the first frame it
            // comes into view.
            if (p == lastLooked) return;
            lastLooked = p;
            // Each interactable is read on hover at most once per session, whether or not a code
            // was found.
            if (now == null || !readOnHover.Add(p)) return;
            try
            {
                if (Learn(now, "looked at")) return;      // a note holding a code
                if (Readable(now, now.evidence)) FromComposed(now, now.evidence, "looked at");  // written in its text
            }
            catch (Exception e) { if (logs++ < 40) Plugin.L.LogWarning("[NOTECODES] hover " + e.GetType().Name + " " + e.Message); }
        }
        // Hovering reads the interactable's own text rather than the window:
        // looking at a note or paper does not open it.
        static bool FromComposed(Interactable it, Evidence ev, string how)
        {
            // Stays empty if the text call throws, so a failed read is treated like a note with no
            // text.
            string read = "";
            try { read = Strings.GetMainTextFromInteractable(it, Strings.LinkSetting.NameAndPasscode) ?? ""; }
            catch (Exception e) { if (logs++ < 40) Plugin.L.LogWarning("[NOTECODES] text of " + it.preset?.name + ": " + e.GetType().Name + " " + e.Message); }
            if (string.IsNullOrWhiteSpace(read)) return false;
            return FromString(read, it, ev, how);
        }
        /// <summary>
        /// Matches runs of 3 to 8 digits with no digit on either side: in "door 1234." it finds
        /// 1234, while a 9 digit run gives no match at all, not a shorter piece of it.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex Digits = new System.Text.RegularExpressions.Regex(@"(?<!\d)\d{3,8}(?!\d)");
        /// <summary>
        /// Native pointers of the interactables already read on hover this session.
        /// </summary>
        static readonly HashSet<IntPtr> readOnHover = new HashSet<IntPtr>();
        static IntPtr lastLooked;
        /// <summary>
        /// Set by ListBefore only when it reversed the list, so ListAfter reverses it back exactly
        /// once.
        /// </summary>
        static bool turned;
        static bool Readable(Interactable it, Evidence ev)
        {
            // Name checks are lowercased, so "SafeDoor" and "safedoor" both hit the "safe" and
            // "door" exclusions.
            InteractablePreset pre = it?.preset; string pn = (pre?.name ?? "").ToLowerInvariant();
            // Exclusions come before the reading flag, so a keypad or door preset never counts as
            // readable, even if reading is enabled.
            if (pn.Contains("keypad") || pn.Contains("lock") || pn.Contains("safe") || pn.Contains("cruncher") || pn.Contains("computer") || pn.Contains("door")) return false;
            if (pre != null && pre.readingEnabled) return true;       // game: window has reading
            // With no evidence passed it falls back to the interactable's own evidence; the type
            // name comes from the IL2CPP type, not the managed wrapper.
            Evidence e = ev ?? it?.evidence; string t = e?.GetIl2CppType()?.Name ?? "";
            return t.Contains("Note") || t.Contains("MultiPage") || pn.Contains("note") || pn.Contains("letter") || pn.Contains("paper") || pn.Contains("diary") || pn.Contains("document") || pn.Contains("receipt");
        }
        internal static void Apply(Harmony h, BasePlugin plugin)
        {
            // When this is off nothing below the return is set up, so hover reading stops as well,
            // since Frame runs only from NoteWatch.
            enabled = plugin.Config.Bind("Passcodes", "LearnFromNotes", true, "Opening a note or document that holds a passcode adds the code to your keypad list, also when the code is only written in the text.");
            newestFirst = plugin.Config.Bind("Passcodes", "NewestFirst", true, "The passcode list shows the codes you found last at the top (the game shows only the first 40, oldest first).");
            // The list order patch is installed independently of LearnFromNotes.
            if (newestFirst.Value)
            {
                MethodInfo upd = AccessTools.Method(typeof(PasscodesController), "UpdateListDisplay");
                // A finalizer rather than a postfix, so the list is turned back even when the
                // game's redraw throws.
                if (upd != null) h.Patch(upd, prefix: new HarmonyMethod(typeof(NoteCodes), nameof(ListBefore)), finalizer: new HarmonyMethod(typeof(NoteCodes), nameof(ListAfter)));
            }
            hover = plugin.Config.Bind("Passcodes", "LearnOnHover", true, "Just looking at a note that holds a passcode adds the code, without opening it. Needs LearnFromNotes.");
            initialsUnderNote = plugin.Config.Bind("Passcodes", "InitialsNotesUnderNote", true, "A note signed with initials only: its code goes on your passcode list under the note itself, never linked to the person or their home or office. Off = list it under the door it opens.");
            if (!enabled.Value) return;
            // Per-frame driver that calls Frame and so Tick.
            plugin.AddComponent<NoteWatch>();
            MethodInfo setup = AccessTools.Method(typeof(InfoWindow), "Setup");
            if (setup != null)
                h.Patch(setup, postfix: new HarmonyMethod(typeof(NoteCodes), nameof(Opened)));
        }
        static void Opened(InfoWindow __instance)
        {
            try
            {
                // A window may carry evidence without an interactable; the evidence's own
                // interactable is then used.
                Evidence ev = __instance.passedEvidence;
                Interactable it = __instance.passedInteractable ?? ev?.interactable;
                // Order matters: a generated note code is taken first, then non-notes are dropped,
                // then the composed text is read, and only a window still without a code waits for
                // its labels.
                if (it != null && Learn(it, "opened")) return;        // it is a note -> code known
                if (!Readable(it, ev)) return;                        // a door or the like
                if (it != null && FromComposed(it, ev, "opened")) return; // the code written in its text
                // Queued with the current time and a retry count of zero; Tick reads it after at
                // least 0.25 seconds.
                pending.Add((__instance, it, ev, Time.unscaledTime, 0));
            }
            catch (Exception e) { if (logs++ < 40) Plugin.L.LogWarning("[NOTECODES] " + e.GetType().Name + " " + e.Message); }
        }
        // Some notes compose their text onto the labels shortly AFTER the
        // window is set up: the code in the text was therefore never seen.
        // Read a few times over short moments instead, until the window is gone.
        static readonly List<(InfoWindow w, Interactable it, Evidence ev, float t, int n)> pending = new List<(InfoWindow, Interactable, Evidence, float, int)>();
        /// <summary>
        /// Walks backwards so RemoveAt does not shift entries still to be visited, and a re-queued
        /// entry lands at the end, past the walk, so it waits for a later frame.
        /// </summary>
        internal static void Tick()
        {
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                (InfoWindow w, Interactable it, Evidence ev, float t, int n) = pending[i];
                // Entries younger than 0.25 seconds of real time stay queued untouched.
                if (Time.unscaledTime - t < 0.25f) continue;
                pending.RemoveAt(i);
                try
                {
                    if (FromText(w, it, ev)) continue;                // found a code
                    // Retried up to 8 more times, about nine reads in all, while the window
                    // exists; after that, or once a code is found, the entry is gone.
                    if (n < 8 && w != null && !w.WasCollected) pending.Add((w, it, ev, Time.unscaledTime, n + 1));
                }
                catch (Exception e) { if (logs++ < 40) Plugin.L.LogWarning("[NOTECODES] text " + e.GetType().Name + " " + e.Message); }
            }
        }
        static bool FromText(InfoWindow w, Interactable it, Evidence ev)
        {
            // Returning true here tells Tick to stop retrying a closed window.
            if (w == null || w.WasCollected) return true; // closed: nothing to read
            // Passing true includes inactive labels, so text on hidden pages is read too.
            Il2CppArrayBase<TMP_Text> texts = w.GetComponentsInChildren<TMP_Text>(true);
            var sb = new System.Text.StringBuilder();
            foreach (TMP_Text t in texts) if (t != null && !string.IsNullOrEmpty(t.text)) sb.Append(' ').Append(t.text);
            string all = sb.ToString();
            // Any digit run ends the retries, even when FromString then matches no candidate.
            if (!Digits.IsMatch(all)) return false;
            FromString(all, it, ev, "opened");
            return true;
        }
        // All codes of the people linked to the note (its owner, writer,
        // recipient) and of their places: the ones whose digits the text
        // shows are learned.
        static bool FromString(string text, Interactable it, Evidence ev, string how)
        {
            // A set, so a number written twice in the text is checked once.
            var found = new HashSet<string>();
            foreach (System.Text.RegularExpressions.Match m in Digits.Matches(text)) found.Add(m.Value);   // which codes the text names
            if (found.Count == 0) return false;
            var people = new List<Human>();
            // People are kept unique by native pointer, so one person who is both writer and owner
            // is considered once.
            void add(Human h) { if (h != null && !people.Exists(x => x.Pointer == h.Pointer)) people.Add(h); }
            add(it?.belongsTo); add(ev?.writer); add(ev?.reciever); add(ev?.belongsTo);
            // The Human is set only for a person's own code; place codes and the note's code carry
            // null and skip the naming check.
            var cands = new List<(GameplayController.Passcode, string, Human)>();
            foreach (Human h in people)
            {
                if (h.passcode != null) cands.Add((h.passcode, h.GetCitizenName(), h));
                foreach ((GameplayController.Passcode pc, string pn) in Places(h)) cands.Add((pc, pn, null));
            }
            // The note's own generated code, when it has one.
            if (it?.passwordSource != null) { GameplayController.Passcode src = it.GetPasswordSource(); if (src != null) cands.Add((src, "the note's own", null)); }
            string id = it?.preset?.name ?? ev?.preset?.name ?? "?";
            // toasted makes sure at most one notification plays for one note, however many codes
            // it adds.
            bool any = false, toasted = false;
            // Two candidates can share digits: the first learned is listed,
            // the rest are the same note's code.
            var noted = new HashSet<string>();
            foreach ((GameplayController.Passcode pc, string pn, Human voucher) in cands)
            {
                // Digits are compared as one joined string: a code 4, 0, 7 becomes "407" and must
                // equal a number found in the text.
                string dg = string.Concat(Seq(pc.GetDigits()));
                if (dg.Length == 0 || !found.Contains(dg)) continue;
                any = true;                                 // the code is in the text
                // A person's own code whose owner the text does not name is not added as the
                // person's; it goes under the note or under a door with the same digits.
                if (voucher != null && !Named(text, voucher))   // the text does not name this person
                {
                    if (noted.Contains(dg)) { if (logs++ < 200) Plugin.Info("[NOTECODES] " + id + " (" + how + "): a person's code, but the note does not name them; the same code from this note is already listed"); continue; }
                    bool here = false; string where = "";
                    // With the option on, the note entry is tried first and doors only as
                    // fallback; with it off the order flips, doors first and the note last.
                    if (initialsUnderNote.Value && it != null) { here = UnderNote(pc, it, !toasted); if (here) where = "the note"; }
                    if (!here) { here = AlsoDoors(pc, voucher, !toasted); if (here) where = "a door it opens"; }
                    if (!here && !initialsUnderNote.Value && it != null) { here = UnderNote(pc, it, !toasted); if (here) where = "the note"; }
                    toasted |= here;
                    if (logs++ < 200) Plugin.Info("[NOTECODES] " + id + " (" + how + "): a person's code, but the note does not name them; " + (here ? "listed under " + where + ", not linked to the person" : "already listed"));
                    continue;
                }
                if (voucher != null && logs++ < 200) Plugin.Info("[NOTECODES] " + id + " (" + how + "): the note names the person");
                // Known compares pointer or type and id, not digits, so a different code with the
                // same digits is still added.
                if (Known(pc)) { if (logs++ < 200) Plugin.Info("[NOTECODES] " + id + ": code of " + pn + " already known"); continue; }
                GameplayController.Instance.AddPasscode(pc, !toasted);
                toasted = true;
                noted.Add(dg);
                // The real code replaces any note entry with the same digits added earlier by
                // UnderNote.
                if (it != null) DropNoteEntry(it, dg);
                if (logs++ < 200) Plugin.Info("[NOTECODES] " + id + ": learned the code of " + pn + " from the note's text (" + how + ")");
                // Doors of every linked person that share these digits are added silently.
                foreach (Human h in people) AlsoDoors(pc, h, false);
            }
            if (!any && logs++ < 200) Plugin.Info("[NOTECODES] " + id + " (" + how + "): text shows " + string.Join("/", found) + " but no code of the " + people.Count + " people linked to it matches");
            // True when any candidate's digits appear in the text, even if every such code was
            // already known or merely filed.
            return any;
        }
        // True when the human's own name appears in the text (first or
        // surname, at least 2 letters, word-bounded).
        static bool Named(string text, Human h)
        {
            foreach (string name in new[] { h.firstName, h.surName })
            {
                // Single-letter names are skipped, so an initial alone never counts as naming the
                // person.
                if (string.IsNullOrWhiteSpace(name) || name.Length < 2) continue;
                // Letters may not touch either side: "Al" matches "Al," but not "Alan", case
                // ignored.
                if (System.Text.RegularExpressions.Regex.IsMatch(text, @"(?<!\p{L})" + System.Text.RegularExpressions.Regex.Escape(name) + @"(?!\p{L})", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return true;
            }
            return false;
        }
        static bool DigitsKnown(string digits)
        {
            Il2CppSystem.Collections.Generic.List<GameplayController.Passcode> l = GameplayController.Instance?.acquiredPasscodes;
            for (int i = 0; l != null && i < l.Count; i++) if (l[i] != null && string.Concat(Seq(l[i].GetDigits())) == digits) return true;
            return false;
        }
        static void DropNoteEntry(Interactable note, string digits)
        {
            // The note's own entry under the same digits goes once the real
            // code is listed: the code is never shown twice.
            Il2CppSystem.Collections.Generic.List<GameplayController.Passcode> l = GameplayController.Instance?.acquiredPasscodes;
            // Walks backwards so removing an entry does not skip the next one.
            for (int i = (l != null ? l.Count : 0) - 1; i >= 0; i--)
            {
                GameplayController.Passcode pc = l[i];
                // Only entries of type Note for this note's id with the same digits are removed;
                // other codes of the note stay.
                if (pc != null && pc.type == GameplayController.PasscodeType.Note && pc.id == note.id && string.Concat(Seq(pc.GetDigits())) == digits)
                {
                    l.RemoveAt(i);
                    if (logs++ < 200) Plugin.Info("[NOTECODES] the note's own entry for those digits was dropped: the real code is listed now");
                }
            }
        }
        // The note's own entry (type Note, the note's id, the person's
        // digits). Needs the note to be in the city's interactable directory.
        static bool UnderNote(GameplayController.Passcode personCode, Interactable note, bool toast)
        {
            Il2CppSystem.Collections.Generic.List<Interactable> dir = CityData.Instance?.interactableDirectory;
            bool has = false;
            // Stops at the first entry whose pointer equals the note's; a note missing from the
            // directory gets no entry.
            for (int i = 0; dir != null && i < dir.Count && !has; i++) has = dir[i] != null && dir[i].Pointer == note.Pointer;
            if (!has) return false;
            Il2CppSystem.Collections.Generic.List<GameplayController.Passcode> l = GameplayController.Instance?.acquiredPasscodes;
            // A note gets at most one entry of its own: any existing Note entry with its id,
            // whatever its digits, blocks a new one.
            for (int i = 0; l != null && i < l.Count; i++) if (l[i] != null && l[i].type == GameplayController.PasscodeType.Note && l[i].id == note.id) return false;
            var entry = new GameplayController.Passcode(GameplayController.PasscodeType.Note);
            entry.id = note.id;
            entry.digits = new Il2CppSystem.Collections.Generic.List<int>();
            // The digits are copied into a fresh list, so the entry shares no list with the
            // person's code.
            foreach (int v in Seq(personCode.GetDigits())) entry.digits.Add(v);
            GameplayController.Instance.AddPasscode(entry, toast);
            return true;
        }
        static void ListBefore()
        {
            turned = false;
            // Switched off while playing, the next rebuild shows the game's own order again.
            if (!newestFirst.Value) return;
            // Lists of 0 or 1 entries are left alone and turned stays false.
            try { Il2CppSystem.Collections.Generic.List<GameplayController.Passcode> l = GameplayController.Instance?.acquiredPasscodes; if (l != null && l.Count > 1) { l.Reverse(); turned = true; } }
            catch (Exception e) { if (logs++ < 40) Plugin.L.LogWarning("[NOTECODES] order " + e.GetType().Name + " " + e.Message); }
        }
        static Exception ListAfter(PasscodesController __instance, Exception __exception)
        {
            try
            {
                Il2CppSystem.Collections.Generic.List<GameplayController.Passcode> l = GameplayController.Instance?.acquiredPasscodes;
                if (turned && l != null) l.Reverse();
                turned = false;
                Il2CppSystem.Collections.Generic.List<PasscodesEntryController> spawned = __instance?.spawnedEntries;
                // Fewer than two rows need no reordering, nor does the game's own order.
                if (l == null || spawned == null || spawned.Count < 2 || !newestFirst.Value) return __exception;
                var list = new List<(int index, int slot, Transform row)>();
                for (int i = 0; i < spawned.Count; i++)
                {
                    PasscodesEntryController e = spawned[i];
                    if (e == null || e.passcode == null) continue;
                    int at = -1;
                    // Rows whose code is not found in the list keep index -1 and so sort to the
                    // bottom.
                    for (int k = 0; k < l.Count; k++) if (l[k] != null && l[k].Pointer == e.passcode.Pointer) { at = k; break; }
                    list.Add((at, e.transform.GetSiblingIndex(), e.transform));
                }
                // The rows' current sibling slots are reused, so other children of the parent keep
                // their places.
                var slots = list.ConvertAll(o => o.slot); slots.Sort();
                // With rows for list indices 0, 1, 2 in slots 3, 4, 5, the row for 2 gets slot 3
                // and the row for 0 gets slot 5: newest on top.
                list.Sort((a, b) => b.index.CompareTo(a.index));  // list order: last first
                for (int k = 0; k < list.Count; k++) list[k].row.SetSiblingIndex(slots[k]);
            }
            catch (Exception e) { if (logs++ < 40) Plugin.L.LogWarning("[NOTECODES] order " + e.GetType().Name + " " + e.Message); }
            return __exception;
        }
        /// <summary>
        /// Lazily yields a native int list as managed values; a null list yields nothing.
        /// </summary>
        static IEnumerable<int> Seq(Il2CppSystem.Collections.Generic.List<int> l) { for (int i = 0; l != null && i < l.Count; i++) yield return l[i]; }
        static bool Known(GameplayController.Passcode code)
        {
            Il2CppSystem.Collections.Generic.List<GameplayController.Passcode> l = GameplayController.Instance?.acquiredPasscodes;
            for (int i = 0; l != null && i < l.Count; i++)
            {
                GameplayController.Passcode pc = l[i];
                // Same type and id count as known even when it is a different object.
                if (pc != null && (pc.Pointer == code.Pointer || (pc.type == code.type && pc.id == code.id))) return true;
            }
            return false;
        }
        internal static bool Learn(Interactable it, string how)
        {
            GameplayController gc = GameplayController.Instance;
            // Interactables without a password source are not notes for this path and fall through
            // to text reading.
            if (gc == null || gc.acquiredPasscodes == null || it.passwordSource == null) return false;
            // Readable is called without evidence, so it uses the interactable's own evidence for
            // the type check.
            if (!Readable(it, null))  // a door or the like: a written code, not a read one
            {
                string n = it.preset?.name ?? "?"; if (skipped.Add(n)) Plugin.Info("[NOTECODES] " + how + " " + n + " holds a code but is not a note, skipped");
                return false;
            }
            GameplayController.Passcode p = it.GetPasswordSource();
            if (p == null || Known(p)) return false;
            gc.AddPasscode(p, true);   // toast: the player learned a code
            if (logs++ < 200) Plugin.Info("[NOTECODES] " + how + " " + it.preset?.name + " (id " + it.id + "): learned a " + p.type + " code, id " + p.id);
            // Called without a toast, so the AddPasscode above gives the only notification.
            AlsoDoors(p, it.belongsTo);
            return true;
        }
        // The same digits can open more than one door: when the note's person
        // holds a code that is not yet acquired and shares the learned one's
        // digits, add it too.
        static bool AlsoDoors(GameplayController.Passcode learned, Human owner, bool toast = false)
        {
            bool sounded = false;
            try
            {
                if (owner == null) return false;
                // The comparison string is built once, for every place code of the owner.
                string d = string.Concat(Seq(learned.GetDigits()));
                foreach ((GameplayController.Passcode pc, string pn) in Places(owner))
                {
                    // The learned code itself is skipped, since it is already being added by the
                    // caller.
                    if (pc.Pointer == learned.Pointer) continue;
                    if (Known(pc)) continue;
                    if (string.Concat(Seq(pc.GetDigits())) != d) continue;
                    GameplayController.Instance.AddPasscode(pc, toast && !sounded);
                    // Only the first added door may toast; later ones are silent even when toast
                    // was asked for.
                    sounded = true;   // one toast at most
                    if (logs++ < 200) Plugin.Info("[NOTECODES] same digits open " + pn + ": added to the keypad list too");
                }
            }
            catch (Exception e) { if (logs++ < 40) Plugin.L.LogWarning("[NOTECODES] doors " + e.GetType().Name + " " + e.Message); }
            // True when at least one door code was added, which FromString reads as having listed
            // the code.
            return sounded;
        }
        static IEnumerable<(GameplayController.Passcode, string)> Places(Human h)
        {
            var seen = new HashSet<IntPtr>();   // a shared building etc is yielded once
            // Home, the employer's address and its place of business; any of them may be null when
            // the person has no job or home.
            NewGameLocation[] places = { h.home, h.job?.employer?.address, h.job?.employer?.placeOfBusiness };
            for (int i = 0; i < places.Length; i++)
            {
                NewGameLocation gl = places[i];
                if (gl == null) continue;
                NewAddress a = gl.thisAsAddress;
                // Codes are deduplicated by pointer across all places, so a home and workplace in
                // one building yield a shared code once.
                if (a?.passcode != null && seen.Add(a.passcode.Pointer)) yield return (a.passcode, a.name);
                Il2CppSystem.Collections.Generic.List<NewRoom> rooms = gl.rooms;
                for (int j = 0; rooms != null && j < rooms.Count; j++)
                {
                    NewRoom r = rooms[j];
                    // A room's label is the address name, or the location name when there is none,
                    // followed by the room name.
                    if (r?.passcode != null && seen.Add(r.passcode.Pointer)) yield return (r.passcode, (a?.name ?? gl.name) + " " + r.name);
                }
            }
        }
    }
    // Runs the per-frame work: pending text reads and reading on hover.
    public class NoteWatch : MonoBehaviour
    {
        /// <summary>
        /// Counts separately from NoteCodes' logs; warnings stop after 30.
        /// </summary>
        static int errors;
        /// <summary>
        /// The pointer constructor lets the interop layer wrap the native object behind this
        /// component.
        /// </summary>
        public NoteWatch(IntPtr ptr) : base(ptr) { }
        void Update()
        {
            // Frame already catches hover errors; this catch also covers Tick's loop and the
            // session check.
            try { NoteCodes.Frame(); }
            catch (Exception e) { if (errors++ < 30) Plugin.L.LogWarning("[NOTECODES] " + e.GetType().Name + " " + e.Message); }
        }
    }
}

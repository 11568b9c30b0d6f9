/*
 * Once per room visit, after a short delay, this gathers small loose items that sit on furniture
 * in the player's current room and moves apart the ones that clip. The first Tick in a new room
 * only arms a timer, and a later Tick calls Fix. Fix tests each pair first by bounds overlap and
 * then by collider penetration, and TryMove shifts one item to a free sibling slot or to a nearby
 * clear spot on the same surface. Fix then lifts any item still sunk into its furniture. Clear
 * guards every target spot, and takenSlots keeps each slot from being handed out twice until
 * NewSession.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;

namespace SoDPatch
{
    // What this does: when you enter a room it finds loose, small objects on
    // furniture that sit inside another one, or sunk into their furniture, and
    // moves them to a clear spot. It skips drawers, cupboards and other
    // containers by class name, and it skips hung things. Runs on a timer only:
    // no Harmony hooks.
    internal static class ItemClipping
    {
        /// <summary>
        /// Null until Apply runs, and Tick checks for that, so nothing happens before the option is
        /// bound.
        /// </summary>
        private static ConfigEntry<bool> on;
        private struct Item { public Interactable it; public Transform t; public Bounds b; public float vol; public object[] cols; public string cls; }

        /// <summary>
        /// Items whose renderer-bounds volume is above this are skipped in Collect; 0.25 is roughly
        /// a 63 cm cube. Fix also uses it as the upper limit on a sunk depth.
        /// </summary>
        private const float MaxVolume = 0.25f;
        /// <summary>
        /// Two items' bounds must overlap by at least this share of the smaller item's volume. For
        /// example, volumes of 0.001 and 0.004 overlapping by 0.0004 give a share of 0.4, so the
        /// pair qualifies.
        /// </summary>
        private const float MinShare = 0.33f;
        // Minimum penetration.
        private const float MinDepth = 0.008f;
        /// <summary>
        /// Substring match against the lower-cased class name, so a name such as 'kitchencabinet'
        /// is rejected too, and short entries like 'bin' match any name that contains them.
        /// </summary>
        private static readonly string[] InsideClasses = {
            "drawer", "fridge", "cupboard", "cabinet", "hiddenkey", "pinnednote",
            "safe", "locker", "bin", "wardrobe", "shelf"
        };
        /// <summary>
        /// Matched against the larger item's preset name in Holds; a holder whose bounds contain
        /// the smaller item's centre is treated as carrying that item, not clipping with it.
        /// </summary>
        private static readonly string[] Holders = {
            "tray", "ashtray", "cup", "bowl", "box", "basket", "plate", "vase", "rack", "holder", "stack"
        };

        /// <summary>
        /// -1 means no check is pending; otherwise it is the unscaled time at which Tick runs Fix
        /// for lastRoom.
        /// </summary>
        private static float checkAt = -1f;
        private static NewRoom lastRoom;
        /// <summary>
        /// logs caps Log output at 300 lines; movedTotal counts every move and NewSession leaves it
        /// as it is.
        /// </summary>
        private static int logs, movedTotal;
        /// <summary>
        /// Keys of the form 'location id:slot index' for slots already given to a moved item. They
        /// are cleared only in NewSession, so a filled slot is not offered again even after the
        /// room is re-entered.
        /// </summary>
        private static readonly HashSet<string> takenSlots = new HashSet<string>();

        /// <summary>
        /// Only binds the option, which is off by default; all the work happens through Tick.
        /// </summary>
        internal static void Apply(HarmonyLib.Harmony h, BasePlugin plugin)
        {
            on = plugin.Config.Bind("Items", "FixClipping", false,
                "Loose items that spawn inside each other or sunk into a counter are moved apart when you enter the room. Drawers, cupboards and containers are left alone.");
            if (on.Value) Plugin.Info("[CLIP] clipping items are moved apart");
        }

        private static void Log(string s) { if (logs++ < 300) Plugin.Info("[CLIP] " + s); }

        internal static void Tick()
        {
            if (on == null || !on.Value || !Phys.Ready()) return;
            Player p = Player.Instance;
            CityConstructor cc = CityConstructor.Instance;
            // Nothing is done while preSimActive is set on the city constructor.
            if (p == null || cc == null || cc.preSimActive) return;
            NewRoom r = p.currentRoom;
            if (r == null) return;
            // Rooms are compared by Pointer, so the same native room counts as the same room even
            // through a different wrapper object.
            if (lastRoom == null || r.Pointer != lastRoom.Pointer)
            {
                lastRoom = r;
                checkAt = Time.unscaledTime + 1.5f;     // let the room finish loading
                return;
            }
            // Resetting to -1 makes Fix run once per room entry, until the player enters a
            // different room.
            if (checkAt < 0f || Time.unscaledTime < checkAt) return;
            checkAt = -1f;
            Fix(r);
        }

        // Only loose items placed on furniture qualify: not in an inventory, not
        // hung from another slot, not of a container class (decided by the
        // lower-cased class name) and not integrated into the furniture itself.
        private static bool Eligible(Interactable it, out string cls)
        {
            cls = "";
            if (it.inInventory != null || it.spawnedObject == null || it.furnitureParent == null) return false;
            FurniturePreset.SubObject so = it.subObject;
            if (so == null || !string.IsNullOrEmpty(so.parent)) return false;
            cls = (so.preset != null ? so.preset.name : "").ToLowerInvariant();
            foreach (string s in InsideClasses) if (cls.Contains(s)) return false;
            // Any exception while reading integratedInteractables is swallowed, and the item then
            // counts as eligible.
            try
            {
                Il2CppSystem.Collections.Generic.List<Interactable> io = it.furnitureParent.integratedInteractables;
                for (int i = 0; io != null && i < io.Count; i++) if (io[i] != null && io[i].Pointer == it.Pointer) return false;
            }
            catch { }
            return true;
        }

        private static List<Item> Collect(NewRoom room)
        {
            var res = new List<Item>();
            var seen = new HashSet<int>();
            // An interactable listed on several nodes is kept only once, through the seen id set.
            var hs = room.nodes.GetEnumerator();
            while (hs.MoveNext())
            {
                NewNode n = hs.Current;
                var list = n?.interactables;
                for (int i = 0; list != null && i < list.Count; i++)
                {
                    Interactable it = list[i];
                    if (it == null || !seen.Add(it.id)) continue;
                    if (!Eligible(it, out string cls)) continue;
                    // Items with no enabled renderer are skipped.
                    if (!BoundsOf(it.spawnedObject.transform, out Bounds b)) continue;
                    float v = b.size.x * b.size.y * b.size.z;
                    // Zero-size bounds are dropped; a 0.3 x 0.2 x 0.1 box has a volume of 0.006
                    // and stays.
                    if (v <= 0.000001f || v > MaxVolume) continue;
                    res.Add(new Item { it = it, t = it.spawnedObject.transform, b = b, vol = v, cols = Phys.Colliders(it.spawnedObject.transform), cls = cls });
                }
            }
            return res;
        }

        private static bool BoundsOf(Transform t, out Bounds b)
        {
            b = new Bounds();
            bool any = false;
            var rs = t.GetComponentsInChildren<Renderer>();
            // Union of all enabled renderers' world-space, axis-aligned bounds, so a rotated item
            // gets a box larger than its mesh.
            for (int i = 0; i < rs.Length; i++) { var r = rs[i]; if (r == null || !r.enabled) continue; if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds); }
            return any;
        }

        private static string Name(Interactable it) { return it.preset != null ? it.preset.name : "item"; }

        // Deepest penetration over every collider pair, with a's colliders
        // offset by offA.
        private static float Depth(object[] a, Vector3 offA, object[] b)
        {
            float d = 0f;
            // With an empty array on either side the loop never runs and the result is 0.
            for (int i = 0; i < a.Length; i++) for (int j = 0; j < b.Length; j++)
                d = Mathf.Max(d, Phys.Penetration(a[i], offA, b[j]));
            return d;
        }

        /// <summary>
        /// True only if the larger item's name marks it as a holder and the smaller item's bounds
        /// centre lies inside the larger item's bounds.
        /// </summary>
        private static bool Holds(Item big, Item small)
        {
            string nm = Name(big.it).ToLowerInvariant();
            bool holder = false;
            for (int i = 0; i < Holders.Length; i++) if (nm.Contains(Holders[i])) { holder = true; break; }
            return holder && big.b.Contains(small.b.center);
        }

        private static void Fix(NewRoom room)
        {
            List<Item> items = Collect(room);
            if (items.Count < 1) return;
            var moved = new HashSet<int>();
            int n = 0;
            // Each pair is tested once (j > i). Pairs with an already moved item are skipped, so
            // an item moves at most once per pass.
            for (int i = 0; i < items.Count; i++) for (int j = i + 1; j < items.Count; j++)
            {
                Item a = items[i], b = items[j];
                if (moved.Contains(a.it.id) || moved.Contains(b.it.id)) continue;
                if (!a.b.Intersects(b.b)) continue;
                // Per-axis overlap of the two boxes; a spanning x 0 to 0.2 and b spanning 0.1 to
                // 0.3 give 0.1 on x.
                Vector3 o = Vector3.Min(a.b.max, b.b.max) - Vector3.Max(a.b.min, b.b.min);
                float share = Mathf.Max(0, o.x) * Mathf.Max(0, o.y) * Mathf.Max(0, o.z) / Mathf.Min(a.vol, b.vol);
                if (share < MinShare) continue;
                // On equal volumes, a counts as the big item.
                Item big = a.vol >= b.vol ? a : b, small = big.it.id == a.it.id ? b : a;
                if (Holds(big, small)) continue;
                // Pairs without colliders count as clipping only when they share
                // the same furniture slot, on the same piece of furniture.
                bool sameSlot = a.it.fsoi == b.it.fsoi && a.it.fsoi >= 0 && a.it.furnitureParent.Pointer == b.it.furnitureParent.Pointer;
                // Depth is the real collider penetration when both items have colliders. Otherwise
                // the value is 1 for a shared non-negative slot and 0 if not, so MinDepth turns it
                // into a plain yes or no.
                float depth = a.cols.Length > 0 && b.cols.Length > 0 ? Depth(a.cols, Vector3.zero, b.cols) : (sameSlot ? 1f : 0f);
                if (depth < MinDepth) continue;
                // The smaller item moves, unless it is a telephone or a computer.
                Item mover = small, other = big;
                if (small.cls.Contains("telephone") || small.cls.Contains("computer")) { mover = big; other = small; }
                // If TryMove finds no spot it returns false and nothing is marked, so both items
                // keep being tested against later items.
                if (TryMove(mover, items, room,
                    "was inside " + Name(other.it) + " (" + (depth * 100f).ToString("0.0") + " cm" + (sameSlot ? ", same slot" : "") + ")"))
                {
                    moved.Add(mover.it.id); n++;
                    // The moved item's bounds follow it, so later spots are cleared against where it now stands.
                    int k = items.FindIndex(y => y.it.id == mover.it.id);
                    Item m = items[k];
                    BoundsOf(m.t, out m.b);
                    items[k] = m;
                }
            }
            // and anything sunk into the furniture under it is lifted out.
            foreach (Item x in items)
            {
                if (moved.Contains(x.it.id)) continue;
                float depth = SunkBy(x);
                // Depths of 4 mm or less are ignored, as are depths above 0.25.
                if (depth <= 0.004f || depth > MaxVolume) continue;
                // Lifts by the depth plus 2 mm so the bottom clears the hit surface; 1.0 cm sunk
                // gives a 1.2 cm lift.
                Vector3 off = Vector3.up * (depth + 0.002f);
                if (!Clear(x, off, items)) { Log(Name(x.it) + " sunk " + (depth * 100f).ToString("0.0") + " cm into " + FurnName(x.it) + ", but the spot above is taken"); continue; }
                Move(x, off, "lifted " + (depth * 100f).ToString("0.0") + " cm out of " + FurnName(x.it));
                moved.Add(x.it.id); n++;
            }
            if (n > 0) { movedTotal += n; Log(RoomName(room) + ": " + n + " items set right (" + movedTotal + " this session)"); }
        }

        private static string RoomName(NewRoom r)
        {
            // Any exception from the native accessors falls back to 'room'.
            try { return (r.gameLocation != null ? r.gameLocation.name + " / " : "") + r.name; } catch { return "room"; }
        }

        private static string FurnName(Interactable it)
        {
            try { return it.furnitureParent?.furniture?.name ?? "its furniture"; } catch { return "its furniture"; }
        }

        private static Transform FurnT(Interactable it)
        {
            try { return it.furnitureParent?.spawnedObject?.transform; } catch { return null; }
        }

        // The highest hit on the item's own furniture that lies between the
        // item's bottom and top means the item is sunk into it by that much.
        private static float SunkBy(Item x)
        {
            Transform ft = FurnT(x.it);
            if (ft == null) return 0f;
            // The ray starts 0.5 above the item's top, over its centre, and runs down to 5 cm
            // below its bottom.
            Vector3 c = new Vector3(x.b.center.x, x.b.max.y + 0.5f, x.b.center.z);
            float top = float.MinValue;
            foreach (var h in Phys.RaycastAll(c, Vector3.down, 0.5f + x.b.size.y + 0.05f))
            {
                Vector3 p = h.point;
                Transform o = h.transform;
                // Only hits on the item's own furniture count, never hits on the item itself.
                if (!o.IsChildOf(ft) || o.IsChildOf(x.t)) continue;
                // Hits within 4 mm of the bottom or 2 mm of the top are ignored. With the bottom
                // at 1.00, a hit at 1.015 gives 1.5 cm sunk.
                if (p.y <= x.b.min.y + 0.004f || p.y >= x.b.max.y - 0.002f) continue;
                top = Mathf.Max(top, p.y);
            }
            if (top != float.MinValue) return top - x.b.min.y;
            return 0f;
        }

        // The furniture's surface straight below the spot within 2 cm of the
        // item's current bottom, or NaN if there is none there (so moving the
        // item there would float it).
        private static float SurfaceAt(Item x, Vector3 at, float near)
        {
            Transform ft = FurnT(x.it);
            if (ft == null) return float.NaN;
            // The ray starts 0.4 above near and is 0.8 long, so it reaches 0.4 below near; of the
            // hits within 2 cm of near, the highest wins.
            Vector3 p = new Vector3(at.x, near + 0.4f, at.z);
            float best = float.NaN;
            foreach (var h in Phys.RaycastAll(p, Vector3.down, 0.8f))
            {
                Vector3 c = h.point;
                Transform o = h.transform;
                if (o.IsChildOf(x.t) || !o.IsChildOf(ft)) continue;
                if (Mathf.Abs(c.y - near) > 0.02f) continue;
                if (float.IsNaN(best) || c.y > best) best = c.y;
            }
            return best;
        }

        private static bool Clear(Item x, Vector3 off, List<Item> items)
        {
            // First test: at the new spot, the item's bounds may overlap any other collected item
            // by at most 5% of the smaller volume.
            var bnd = new Bounds(x.b.center + off, x.b.size);
            foreach (Item y in items)
            {
                if (y.it.id == x.it.id || !bnd.Intersects(y.b)) continue;
                Vector3 o = Vector3.Min(bnd.max, y.b.max) - Vector3.Max(bnd.min, y.b.min);
                if (Mathf.Max(0, o.x) * Mathf.Max(0, o.y) * Mathf.Max(0, o.z) / Mathf.Min(x.vol, y.vol) > 0.05f) return false;
            }
            // Second test: a physics box at 90% of the extents, raised 1 cm, may touch only the
            // item itself and its furniture, and the furniture only while penetration at the new
            // spot stays under 3 mm.
            Vector3 half = x.b.extents * 0.9f;
            Vector3 c0 = x.b.center + off + Vector3.up * 0.01f;
            Transform ft = FurnT(x.it);
            foreach (object c in Phys.OverlapBox(c0, half))
            {
                Transform t = Phys.TransformOf(c);
                if (t == null || t.IsChildOf(x.t)) continue;
                if (ft != null && t.IsChildOf(ft) && Depth(x.cols, off, new[] { c }) < 0.003f) continue;
                return false;
            }
            return true;
        }

        // A free slot of the same kind on the item's own furniture first, else
        // a nearby spot on the surface the item stands on.
        private static bool TryMove(Item x, List<Item> items, NewRoom room, string why)
        {
            Transform ft = FurnT(x.it);
            // The item's current bottom height; both searches keep the item at about this level.
            float near = x.b.min.y;
            try
            {
                FurnitureLocation loc = x.it.furnitureParent;
                var subs = loc?.furniture?.subObjects;
                var my = x.it.subObject;
                if (ft != null && subs != null && my != null && x.it.fsoi >= 0 && x.it.fsoi < subs.Count)
                {
                    // A slot counts as taken if any spawned interactable on this furniture or any
                    // collected item on it uses it, the item's own slot included.
                    var taken = new HashSet<int>();
                    var its = loc.spawnedInteractables;
                    for (int i = 0; its != null && i < its.Count; i++)
                        if (its[i] != null && its[i].furnitureParent != null && its[i].furnitureParent.Pointer == loc.Pointer)
                            taken.Add(its[i].fsoi);
                    foreach (Item y in items) if (y.it.furnitureParent != null && y.it.furnitureParent.Pointer == loc.Pointer) taken.Add(y.it.fsoi);
                    Vector3 me0 = ft.TransformPoint(subs[x.it.fsoi].localPos);
                    for (int i = 0; i < subs.Count; i++)
                    {
                        FurniturePreset.SubObject s = subs[i];
                        // A candidate slot must hold the same preset as the item, compared by
                        // pointer.
                        if (i == x.it.fsoi || taken.Contains(i) || s == null || s.preset == null || my.preset == null || s.preset.Pointer != my.preset.Pointer) continue;
                        if (!string.IsNullOrEmpty(s.parent)) continue;
                        string key = loc.id + ":" + i;
                        if (takenSlots.Contains(key)) continue;
                        Vector3 off = ft.TransformPoint(s.localPos) - me0;
                        // Slots more than 3 cm above or below the item's own slot are skipped, so
                        // the item stays on the same surface.
                        if (Mathf.Abs(off.y) > 0.03f) continue;
                        if (!Clear(x, off, items)) continue;
                        // One slot per item in the session.
                        takenSlots.Add(key);
                        Move(x, off, why + ", moved to free slot " + i + " of " + FurnName(x.it));
                        return true;
                    }
                }
            }
            catch (Exception e) { Log("slot " + e.Message); }
            var dirs = new List<Vector3>();
            // Eight horizontal directions, 45 degrees apart.
            for (int i = 0; i < 8; i++) dirs.Add(Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward);
            // Rings at 5, 8, 11 cm and onward. Each ring is tried in all eight directions before
            // the next one, so the nearest clear spot is taken.
            for (float d = 0.05f; d <= 0.35f; d += 0.03f)
            {
                foreach (Vector3 dir in dirs)
                {
                    Vector3 off = dir * d;
                    Vector3 np = x.b.center + off;
                    float ys = SurfaceAt(x, np, near);
                    if (float.IsNaN(ys)) continue;     // would hang off the edge
                    // The corners must have the surface under them too.
                    bool hangCorners = false;
                    // Each corner is tested at 80% of the half-extent from the new centre; its y
                    // is 0 because SurfaceAt uses only x and z.
                    foreach (float sx in new[] { -1f, 1f }) foreach (float sz in new[] { -1f, 1f })
                        if (float.IsNaN(SurfaceAt(x, new Vector3(np.x + sx * x.b.extents.x * 0.8f, 0f, np.z + sz * x.b.extents.z * 0.8f), near)))
                            hangCorners = true;
                    if (hangCorners) continue;
                    // Sets the bottom onto the surface that was found; a surface at 0.905 under a
                    // bottom at 0.9 lifts the item 5 mm.
                    off.y = ys - near;
                    if (!Clear(x, off, items)) continue;
                    Move(x, off, why + ", moved " + (d * 100f).ToString("0") + " cm along " + FurnName(x.it));
                    return true;
                }
            }
            Log(Name(x.it) + " on " + FurnName(x.it) + " " + why + ", but no free spot was found");
            return false;
        }

        private static void Move(Item x, Vector3 off, string why)
        {
            x.t.position += off;
            // Keep the interactable's world position in step with the object.
            try { x.it.wPos = x.t.position; } catch { }
            Log(Name(x.it) + " (id " + x.it.id + ") " + why);
        }

        /// <summary>
        /// Clears slot reservations and the room memory, so the next Tick treats the current room
        /// as newly entered.
        /// </summary>
        internal static void NewSession()
        {
            takenSlots.Clear();
            lastRoom = null;
        }
    }
}

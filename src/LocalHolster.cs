/*
 * Each tick, at most every 0.1 s, the code gathers the HolsterVisual components whose network view
 * this client owns. For each one it writes three values onto its ZDO: an encoded list of worn gear
 * that is not in either hand, whether holstered gear should hide, and whether the helmet should
 * come off. A value is written only when it differs from what the ZDO already holds. Fight times
 * from MarkFight and the local player's alert time feed the combat test that keeps helmets on.
 * Write and Parse must agree on the "1|" prefix and the slot:hash:variant:quality layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace GearManners
{
    /// <summary>
    /// Every character this client owns publishes its holstered gear, hide state and helmet state
    /// on its ZDO; the gear is a small versioned string.
    /// </summary>
    internal static class LocalHolster
    {
        /// <summary>
        /// Publish stores its three values on each owned ZDO under these keys.
        /// </summary>
        public const string ItemsKey = "GearManners.Items";
        public const string HideKey = "GearManners.Hide";
        public const string HelmetKey = "GearManners.HelmetOff";

        /// <summary>
        /// Write starts every encoded list with this prefix, and Parse rejects any data that lacks
        /// it.
        /// </summary>
        private const string Version = "1|";
        /// <summary>
        /// Scratch collections reused by Compute and Place; both are cleared at the start of each
        /// Compute, so their contents hold only until the next call. _used keeps each slot to at
        /// most one item.
        /// </summary>
        private static readonly List<Entry> _entries = new List<Entry>();
        private static readonly HashSet<Slot> _used = new HashSet<Slot>();
        /// <summary>
        /// Rebuilt every tick, so the publish loop walks this snapshot rather than
        /// HolsterVisual.All itself.
        /// </summary>
        private static readonly List<HolsterVisual> _owned = new List<HolsterVisual>();

        /// <summary>
        /// Starts far in the past so the local player reads as calm at startup: at Time.time 5 the
        /// gap is 5 - (-999) = 1004, which is larger than any realistic window.
        /// </summary>
        internal static float LastAlertedTime = -999f;
        /// <summary>
        /// Time.time of each tracked humanoid's latest hit or attack; read by Fighting.
        /// </summary>
        private static readonly Dictionary<Humanoid, float> _lastFight = new Dictionary<Humanoid, float>();

        private static float _timer;
        private static bool _publishErrorLogged;

        /// <summary>Publish again on the next tick.</summary>
        public static void MarkDirty() => _timer = 0f;

        /// <summary>
        /// Throttled by a countdown: the frame time is subtracted and publishing happens only once
        /// it reaches zero or below, after which it resets to 0.1 s. MarkDirty zeroes it, so the
        /// very next frame publishes.
        /// </summary>
        public static void Tick()
        {
            if (Player.m_localPlayer == null) return;

            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            _timer = 0.1f;

            _owned.Clear();
            foreach (var visual in HolsterVisual.All)
            {
                if (visual == null || visual.Humanoid == null || visual.NView == null)
                    continue;
                // Only the owner of a ZDO writes to it; copies owned elsewhere are skipped.
                if (!visual.NView.IsValid() || !visual.NView.IsOwner()) continue;

                _owned.Add(visual);
            }

            foreach (var visual in _owned)
            {
                // Each character has its own try, so one failure doesn't stop the rest. The flag
                // is never reset, so only the first error of the session is logged.
                try { Publish(visual.Humanoid, visual.NView.GetZDO()); }
                catch (Exception error)
                {
                    if (_publishErrorLogged) continue;

                    _publishErrorLogged = true;
                    Plugin.Log.LogError($"Could not update {visual.name}: {error}");
                }
            }
        }

        // ---- Network ----------------------------------------------------------

        private static void Publish(Humanoid h, ZDO zdo)
        {
            if (zdo == null) return;

            // When the mod is disabled, all three values publish as empty or false, which clears
            // earlier state.
            string mine = Settings.Enabled.Value ? Compute(h) : "";
            // Comparing before Set avoids re-setting an unchanged value on every tick.
            if (zdo.GetString(ItemsKey, "") != mine) zdo.Set(ItemsKey, mine);

            bool hide = Settings.Enabled.Value && ShouldHide(h);
            if (zdo.GetBool(HideKey, false) != hide) zdo.Set(HideKey, hide);

            bool helmetOff = Settings.Enabled.Value && Settings.HideHelmetCalm.Value && !InCombat(h);
            if (zdo.GetBool(HelmetKey, false) != helmetOff) zdo.Set(HelmetKey, helmetOff);
        }

        /// <summary>
        /// A hit or an attacker marks a fight, so a long battle keeps the helmet on the whole time.
        /// Once the table grows, destroyed characters are pruned from it.
        /// </summary>
        internal static void MarkFight(Character c)
        {
            // Only humanoids that have a HolsterVisual are tracked.
            if (c is not Humanoid h || HolsterVisual.For(h.GetComponent<VisEquipment>()) == null) return;
            // Above 32 entries, keys of destroyed characters (which compare equal to null in
            // Unity) are removed. ToList copies the keys first because removing while enumerating
            // Keys would throw.
            if (_lastFight.Count > 32)
                foreach (var k in _lastFight.Keys.Where(k => k == null).ToList()) _lastFight.Remove(k);

            _lastFight[h] = Time.time;
        }

        /// <summary>
        /// Recent threat: a recorded fight, then the local player's alert (OnTargeted) or any NPC's BaseAI.IsAlerted.
        /// </summary>
        internal static bool Fighting(Humanoid h, float window)
        {
            if (h == null) return false;

            float now = Time.time;
            // Example: window 10, last fight at 100, now 105 gives 5 < 10, so this is a fight.
            if (_lastFight.TryGetValue(h, out float fought) && now - fought < window) return true;
            // For the local player the alert time decides, and BaseAI is never consulted.
            if (h == Player.m_localPlayer) return now - LastAlertedTime < window;

            var ai = h.GetComponent<BaseAI>();
            return ai != null && ai.IsAlerted();
        }

        private static bool InCombat(Humanoid h)
        {
            float window = Settings.HelmetCalmSeconds.Value;
            // Blocking counts as combat even without a recorded fight.
            if (Fighting(h, window) || h.IsBlocking()) return true;

            // Drawn and ready counts as combat when configured.
            if (Settings.HelmetWhileArmed.Value)
            {
                var r = Game.RightItem(h);
                var l = Game.LeftItem(h);
                if ((r != null && r.IsWeapon()) || (l != null && l.IsWeapon())) return true;
            }

            return false;
        }

        // ---- Compute (owner builds, everyone paints) --------------------------

        private static string Compute(Humanoid p)
        {
            Inventory inv = p.GetInventory();
            if (inv == null) return "";

            ItemDrop.ItemData right = Game.RightItem(p);
            ItemDrop.ItemData left = Game.LeftItem(p);

            // Held items are excluded. Each candidate needs a worn mark, a nonzero hash and a
            // holsterable kind. Sorting by row and then column means earlier grid positions win
            // contested slots.
            var worn = inv.GetAllItems()
                .Where(i => i != right && i != left && Marking.IsWorn(i) && Game.Hash(i) != 0 &&
                            Slots.KindOf(i.m_shared) != Kind.None)
                .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)
                .ToList();

            _entries.Clear();
            _used.Clear();

            // The first pass honours explicit slots. When two items ask for the same slot, the one
            // later in grid order is left for the auto pass.
            var placed = new HashSet<ItemDrop.ItemData>();
            foreach (var item in worn)
            {
                Slot s = Marking.GetSlot(item);
                if (s == Slot.Auto || _used.Contains(s)) continue;

                Place(item, s);
                placed.Add(item);
            }

            // The second pass gives each remaining item (Auto, or one that lost its explicit slot)
            // the first free slot in its kind's AutoOrder. An item with no free slot is not
            // published.
            foreach (var item in worn)
            {
                if (placed.Contains(item)) continue;

                foreach (Slot s in Slots.AutoOrder(Slots.KindOf(item.m_shared)))
                {
                    if (_used.Contains(s)) continue;

                    Place(item, s);
                    placed.Add(item);
                    break;
                }

                if (!placed.Contains(item) && Settings.DebugLog.Value)
                    Plugin.Log.LogInfo($"No free spot for {item.m_shared.m_name}.");
            }

            return Write(_entries);
        }

        private static void Place(ItemDrop.ItemData item, Slot slot)
        {
            _used.Add(slot);
            _entries.Add(new Entry
            {
                Slot = slot, Hash = Game.Hash(item), Variant = item.m_variant, Quality = item.m_quality
            });
        }

        /// <summary>
        /// Sitting or attached only counts when the character is not asleep, so sleep is governed
        /// by HideSleeping alone. The shelter check applies only to Player instances.
        /// </summary>
        private static bool ShouldHide(Humanoid h)
        {
            var player = h as Player;
            bool asleep = Game.Sleeping(h);

            if (Settings.HideSleeping.Value && asleep) return true;
            if (Settings.HideSitting.Value && !asleep && (h.IsSitting() || h.IsAttached())) return true;
            if (Settings.HideSwimming.Value && h.IsSwimming()) return true;
            if (Settings.HideIndoors.Value && player != null && player.InShelter()) return true;
            return Settings.HideInDungeons.Value && h.InInterior();
        }

        // ---- Wire -------------------------------------------------------------

        private static string Write(List<Entry> entries)
        {
            // Example: entries (slot 2, hash 77, variant 0, quality 3) and (slot 4, hash -5,
            // variant 1, quality 1) encode as "1|2:77:0:3;4:-5:1:1". No entries gives just "1|".
            var sb = new StringBuilder(Version);
            for (int i = 0; i < entries.Count; i++)
            {
                if (i > 0) sb.Append(';');

                Entry e = entries[i];
                sb.Append((int)e.Slot).Append(':').Append(e.Hash).Append(':').Append(e.Variant)
                    .Append(':').Append(e.Quality);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Clears the target first, so empty or unversioned data yields an empty list. A piece is
        /// skipped if it has fewer than four fields, an unparsable slot or hash, a slot outside
        /// Auto exclusive to Shield inclusive, or a zero hash. A bad variant or quality falls back
        /// to 0. "1|" splits into one empty piece, which is skipped.
        /// </summary>
        public static void Parse(string data, List<Entry> into)
        {
            into.Clear();
            if (string.IsNullOrEmpty(data) || !data.StartsWith(Version)) return;

            // Invariant culture matches the culture-neutral integers that StringBuilder.Append
            // writes.
            var inv = CultureInfo.InvariantCulture;
            var ns = NumberStyles.Integer;
            foreach (string piece in data.Substring(Version.Length).Split(';'))
            {
                string[] f = piece.Split(':');
                if (f.Length < 4) continue;
                if (!int.TryParse(f[0], ns, inv, out int s) || !int.TryParse(f[1], ns, inv, out int h)) continue;

                int v = int.TryParse(f[2], ns, inv, out int pv) ? pv : 0;
                int q = int.TryParse(f[3], ns, inv, out int pq) ? pq : 0;
                if (s > (int)Slot.Auto && s <= (int)Slot.Shield && h != 0)
                    into.Add(new Entry { Slot = (Slot)s, Hash = h, Variant = v, Quality = q });
            }
        }
    }
}

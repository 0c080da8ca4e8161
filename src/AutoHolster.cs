/*
 * Puts hand items away automatically and draws them again afterwards, for the local player and for
 * companion humanoids this client owns. Tick runs the player pass and then the companion pass. The
 * player pass compares the activity found this tick with the one from the last tick. It hides
 * items when an activity starts and shows them again when it ends. Whenever nothing is going on,
 * both passes fall through to a calm timer that sheathes gear that has sat unchanged in hand for a
 * set time. Per-humanoid state is kept in two dictionaries, and entries for destroyed objects are
 * pruned each tick.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace GearManners
{
    internal static class AutoHolster
    {
        /// <summary>
        /// Why the local player's hands may be put away; CurrentReason picks one and Wanted maps it
        /// to a setting, but Bed and Crafting have no setting, so they only take part in the
        /// restore bookkeeping.
        /// </summary>
        private enum Reason
        {
            None,
            Bed,
            Crafting,
            Chair,
            Ground,
            Steering,
            Riding,
            Emote
        }

        /// <summary>
        /// The reason seen on the previous TickLocal, compared against the new one to detect an
        /// activity starting, switching or ending.
        /// </summary>
        private static Reason _current = Reason.None;
        /// <summary>
        /// Set at the very end of TickLocal, so when read on the next tick it tells whether the
        /// hands were full just before any change.
        /// </summary>
        private static bool _handsWereFull;
        /// <summary>
        /// Whether gear should be drawn again when the current run of activities ends.
        /// </summary>
        private static bool _restoreOnEnd;

        private static System.Reflection.MethodInfo _showHandItems;

        /// <summary>
        /// Must run before Tick; HasHidden and TickCalm call the field refs set here without a null
        /// check.
        /// </summary>
        public static void Init()
        {
            _showHandItems = AccessTools.Method(typeof(Humanoid), "ShowHandItems");
            _hiddenRight = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
            _hiddenLeft = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
            _combatTimer = AccessTools.FieldRefAccess<Humanoid, float>("m_lastCombatTimer");
        }

        /// <summary>
        /// A press is ignored while the inventory is open or text is being typed, so typing or
        /// inventory use never triggers companions.
        /// </summary>
        private static bool PressedSheathe()
        {
            if (InventoryGui.IsVisible() || Marking.TypingSomewhere())
                return false;
            return ZInput.GetButtonDown("Hide") || ZInput.GetButtonDown("JoyHide");
        }

        public static void Tick()
        {
            TickLocal();
            TickCompanions();
        }

        // Companions: put gear away while they sit or sleep and draw it again when they
        // get up, skipping while they are attacking.
        private static void TickCompanions()
        {
            float now = Time.time;
            foreach (HolsterVisual hv in HolsterVisual.All)
            {
                Humanoid h = hv != null ? hv.Humanoid : null;
                if (h == null || h is Player) continue;
                if (hv.NView == null || !hv.NView.IsValid() || !hv.NView.IsOwner()) continue;

                NpcState s;
                if (!_npcs.TryGetValue(h, out s)) _npcs[h] = s = new NpcState();

                // Sleeping implies sitting, and both are forced false when the mod is off or the
                // humanoid is dead, which makes the stand-up branch fire on death.
                bool sleeping = Settings.Enabled.Value && !h.IsDead() && Game.Sleeping(h);
                bool sitting = sleeping || Settings.Enabled.Value && !h.IsDead() && h.IsSitting();
                // Sleeping always allows hiding; plain sitting needs either the ground or the
                // chair setting, since a companion's seat type is not distinguished.
                bool put = sleeping || Settings.PutAwayGround.Value || Settings.PutAwayChair.Value;
                bool holding = Game.RightItem(h) != null || Game.LeftItem(h) != null;
                // NextTry limits hide attempts to one per second while the companion keeps sitting
                // with something in hand.
                if (sitting && put && holding && !h.InAttack() && now >= s.NextTry)
                {
                    h.HideHandItems(false, false);
                    s.WeHid = true;
                    s.NextTry = now + 1f;
                }
                else if (!sitting && s.WasSitting)
                {
                    // Only redraws gear that this code hid, and only if nothing has been equipped
                    // in the meantime.
                    if (s.WeHid && Settings.DrawAfter.Value && !holding && HasHidden(h) && !h.IsSwimming())
                        Show(h);
                    s.WeHid = false;
                }
                // Tracked every tick so the stand-up transition is seen exactly once.
                s.WasSitting = sitting;

                if (!sitting && Settings.Enabled.Value && !h.IsDead())
                    TickCalm(h, now);
            }

            // Unity objects that were destroyed compare equal to null, so they are gathered first
            // and removed afterwards, because removing while enumerating a Dictionary throws.
            _gone.Clear();
            foreach (KeyValuePair<Humanoid, NpcState> kv in _npcs)
                if (kv.Key == null) _gone.Add(kv.Key);
            foreach (Humanoid h in _gone)
                _npcs.Remove(h);

            _gone.Clear();
            foreach (KeyValuePair<Humanoid, Hands> kv in _hands)
                if (kv.Key == null) _gone.Add(kv.Key);
            foreach (Humanoid h in _gone)
                _hands.Remove(h);
        }

        private static void TickLocal()
        {
            Player player = Player.m_localPlayer;
            // Resetting here means a later revive or re-enable starts from a clean "no activity"
            // state.
            if (player == null || !Settings.Enabled.Value || player.IsDead())
            {
                _current = Reason.None;
                _restoreOnEnd = false;
                return;
            }

            bool handsFull = Game.RightItem(player) != null || Game.LeftItem(player) != null;
            Reason reason = CurrentReason(player);

            if (reason != Reason.None && reason != _current)
            {
                // Starting from no activity clears any old restore flag; switching between
                // activities (chair to steering, say) keeps it. Example: holding a sword and
                // sitting on a chair gives None to Chair, the flag is cleared and then set by
                // _handsWereFull, and standing up later calls Show.
                if (_current == Reason.None) _restoreOnEnd = false;
                _restoreOnEnd |= _handsWereFull;

                if (handsFull && Wanted(reason) && !player.InAttack())
                {
                    // Sitting on the ground and emotes hide without the hand animation; the other
                    // reasons animate.
                    bool animate = reason != Reason.Ground && reason != Reason.Emote;
                    player.HideHandItems(false, animate);
                }
            }
            else if (reason == Reason.None && _current != Reason.None)
            {
                // Drawing is skipped if the player already equipped something, has nothing hidden,
                // or is swimming; the flag is cleared either way.
                if (_restoreOnEnd && Settings.DrawAfter.Value
                    && !handsFull && HasHidden(player) && !player.IsSwimming())
                    Show(player);
                _restoreOnEnd = false;
            }

            // Companions follow the sheathe key, but only when it actually put the player's
            // own weapons away - not when they were left out on purpose.
            if (Settings.CompanionsFollow.Value && _handsWereFull && PressedSheathe())
                CompanionsFollow(player);

            // The calm timer only runs outside any activity.
            if (reason == Reason.None)
                TickCalm(player, Time.time);

            _current = reason;
            // Read again after any hiding done above, so a sheathe during this tick is reflected
            // next tick.
            _handsWereFull = Game.RightItem(player) != null || Game.LeftItem(player) != null;
        }

        /// <summary>
        /// Snapshot of what a humanoid held and since when, used by TickCalm to measure how long
        /// the hands have stayed unchanged.
        /// </summary>
        private sealed class Hands
        {
            public ItemDrop.ItemData Right;
            public ItemDrop.ItemData Left;
            public float Since;
        }

        /// <summary>
        /// Per-companion memory of the last sitting state, whether this code hid the gear, and the
        /// earliest time of the next hide attempt.
        /// </summary>
        private sealed class NpcState
        {
            public bool WasSitting;
            public bool WeHid;
            public float NextTry;
        }

        private static readonly Dictionary<Humanoid, Hands> _hands = new Dictionary<Humanoid, Hands>();
        private static readonly Dictionary<Humanoid, NpcState> _npcs = new Dictionary<Humanoid, NpcState>();
        private static readonly List<Humanoid> _gone = new List<Humanoid>();
        private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> _hiddenRight;
        private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> _hiddenLeft;
        private static AccessTools.FieldRef<Humanoid, float> _combatTimer;

        /// <summary>
        /// Calls ShowHandItems by reflection, passing true to a parameter named "animation" and
        /// each other parameter its default or false, so the call works across differing
        /// signatures.
        /// </summary>
        private static void Show(Humanoid p)
        {
            if (_showHandItems == null) return;
            var ps = _showHandItems.GetParameters();
            var args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                if (ps[i].Name == "animation") args[i] = true;
                else if (ps[i].HasDefaultValue) args[i] = ps[i].DefaultValue;
                else args[i] = false;
            }
            _showHandItems.Invoke(p, args);
        }

        /// <summary>
        /// Any change in either hand restarts the clock and returns, so the first tick for a new
        /// humanoid only records its hands.
        /// </summary>
        private static void TickCalm(Humanoid h, float now)
        {
            Hands s;
            if (!_hands.TryGetValue(h, out s))
                _hands[h] = s = new Hands { Since = now };

            var right = Game.RightItem(h);
            var left = Game.LeftItem(h);
            if (right != s.Right || left != s.Left)
            {
                s.Right = right;
                s.Left = left;
                s.Since = now;
                return;
            }

            // Nothing to sheathe when both hands are empty, or when the calm feature is off.
            if (!Settings.SheatheCalm.Value || (right == null && left == null)) return;

            float wait = Settings.SheatheCalmSeconds.Value;
            // Example: with wait 10 and hands unchanged since t=100, nothing happens before t=110.
            if (now - s.Since < wait) return;
            // Attacking, blocking or a combat timer below the wait all postpone sheathing.
            if (h.InAttack() || h.IsBlocking() || _combatTimer(h) < wait) return;
            if (LocalHolster.Fighting(h, wait)) return;
            bool rightOnly;
            if (!Sheathable(h, out rightOnly)) return;
            h.HideHandItems(rightOnly);
            // Restarting the clock means a failed or repeated hide is retried only after another
            // full wait.
            s.Since = now;
        }

        private const float FollowRange = 30f;

        /// <summary>
        /// Applies a sheathe to owned, living companions within FollowRange of the player that are
        /// not attacking and pass the Fighting check with a five second window.
        /// </summary>
        private static void CompanionsFollow(Player p)
        {
            foreach (HolsterVisual hv in HolsterVisual.All)
            {
                var h = hv != null ? hv.Humanoid : null;
                if (h == null || h is Player || h.IsDead()) continue;
                if (hv.NView == null || !hv.NView.IsValid() || !hv.NView.IsOwner()) continue;
                if (Vector3.Distance(h.transform.position, p.transform.position) > FollowRange) continue;
                if (h.InAttack() || LocalHolster.Fighting(h, 5f)) continue;
                bool rightOnly;
                if (!Sheathable(h, out rightOnly)) continue;
                h.HideHandItems(rightOnly);
            }
        }

        /// <summary>
        /// False if the right hand holds a tool or an unclassified item, or if neither hand holds
        /// something showable.
        /// </summary>
        private static bool Sheathable(Humanoid h, out bool rightOnly)
        {
            var right = Game.RightItem(h);
            var left = Game.LeftItem(h);
            rightOnly = false;

            Kind k = right != null ? Slots.KindOf(right.m_shared) : Kind.None;
            Kind offK = left != null ? Slots.KindOf(left.m_shared) : Kind.None;
            bool showRight = right != null && k != Kind.Tool && k != Kind.None;
            bool showLeft = left != null && offK != Kind.Tool && offK != Kind.None;

            if (right != null && !showRight) return false;       // a hatchet or pickaxe - leave them be
            if (!showRight && !showLeft) return false;

            // True when a left item exists but is not showable, for example a weapon on the right
            // with a tool on the left; the value goes to HideHandItems as its first argument.
            rightOnly = left != null && !showLeft;
            return true;
        }

        private static bool Wanted(Reason r)
        {
            switch (r)
            {
                case Reason.Chair: return Settings.PutAwayChair.Value;
                case Reason.Ground: return Settings.PutAwayGround.Value;
                case Reason.Steering: return Settings.PutAwaySteering.Value;
                case Reason.Riding: return Settings.PutAwayRiding.Value;
                case Reason.Emote: return Settings.PutAwayEmote.Value;
                default: return false;
            }
        }

        private static bool HasHidden(Humanoid p)
        {
            return _hiddenRight(p) != null || _hiddenLeft(p) != null;
        }

        /// <summary>
        /// Checked in priority order: bed, crafting station, attachment, ground sitting, emote. An
        /// attached player is steering on ship controls, riding on any other controller, and on a
        /// chair when there is no controller.
        /// </summary>
        private static Reason CurrentReason(Player p)
        {
            if (p.InBed())
                return Reason.Bed;
            if (p.GetCurrentCraftingStation() != null)
                return Reason.Crafting;
            if (p.IsAttached())
            {
                IDoodadController controller = p.GetDoodadController();
                if (controller is ShipControlls)
                    return Reason.Steering;
                if (controller is Sadle)
                    return Reason.Riding;
                if (controller != null)
                    return Reason.Riding;
                return Reason.Chair;
            }
            if (p.IsSitting())
                return Reason.Ground;
            if (p.InEmote())
                return Reason.Emote;
            return Reason.None;
        }
    }
}

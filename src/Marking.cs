/*
 * Keeps a per-item "worn" mark, holding the chosen slot name, in the item's custom data, and
 * handles the two hotkeys that set it. Tick picks the item under the mouse when the inventory is
 * open, or the held item otherwise. It then toggles or cycles the mark and shows a centre-screen
 * message. SetWorn makes LocalHolster republish on the next tick. Marks stored under the older key
 * move to the current key the first time they are read.
 */
using System;
using UnityEngine;

namespace GearManners
{
    /// <summary>
    /// The mark key toggles holstering; the slot key, pressed again while worn, moves to the next slot.
    /// </summary>
    internal static class Marking
    {
        private const string Key = "GearManners.Slot";
        private const string OldKey = "Sheathed.Slot";

        /// <summary>The "is this marked to be worn?" fact, in every inventory UI.</summary>
        public static bool IsWorn(ItemDrop.ItemData item) => Get(item, out _);

        /// <summary>
        /// The one reader for a "worn" record. Older builds wrote another key; we move it across once,
        /// so items marked by them still count as marked.
        /// </summary>
        private static bool Get(ItemDrop.ItemData item, out string value)
        {
            // Reading can modify the item: an old-key value is copied to the new key and the old
            // key removed. If both keys exist, the new key wins.
            value = null;
            var data = item?.m_customData;
            if (data == null) return false;
            if (data.TryGetValue(Key, out value)) return true;
            if (!data.TryGetValue(OldKey, out value)) return false;

            data[Key] = value;
            data.Remove(OldKey);
            return true;
        }

        /// <summary>
        /// A missing, unparsable or out-of-range value becomes Auto. Enum.TryParse also accepts
        /// numeric strings such as "99", and the range check rejects those.
        /// </summary>
        public static Slot GetSlot(ItemDrop.ItemData item)
            => Get(item, out string s) && Enum.TryParse(s, out Slot parsed) && parsed >= Slot.Auto && parsed <= Slot.Shield
                ? parsed
                : Slot.Auto;

        /// <summary>
        /// A null item or null custom data is ignored, with no republish.
        /// </summary>
        public static void SetWorn(ItemDrop.ItemData item, bool worn, Slot slot = Slot.Auto)
        {
            if (item?.m_customData == null) return;

            if (worn) item.m_customData[Key] = slot.ToString();
            else item.m_customData.Remove(Key);

            LocalHolster.MarkDirty();
        }

        // ---- Keys -------------------------------------------------------------

        public static void Tick()
        {
            if (!Settings.Enabled.Value) return;

            Player p = Player.m_localPlayer;
            // Keys are ignored while chat, the console, a text input, a menu or the map has focus.
            if (p == null || TypingSomewhere()) return;

            bool mark = Settings.MarkKey.Value.IsDown();
            bool cycle = Settings.SlotKey.Value.IsDown();
            // When both keys go down in the same frame, the mark branch wins.
            if (!mark && !cycle) return;

            bool ui = InventoryGui.IsVisible();
            Inventory owner = null;
            ItemDrop.ItemData item = ui ? HoveredItem(out owner) : HandItem(p);
            if (item == null)
            {
                // With the inventory open, hovering over nothing fails silently.
                if (!ui) Message(p, "Nothing in your hands to holster.");
                return;
            }

            var name = Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name;
            if (Slots.KindOf(item.m_shared) == Kind.None)
            {
                Message(p, $"{name} can't be holstered.");
                return;
            }

            if (mark)
            {
                // Marking always sets Auto, so any chosen slot is lost when the mark is toggled
                // off and on.
                bool worn = !IsWorn(item);
                SetWorn(item, worn);
                Message(p, worn ? $"Holstered: {name} ({Slots.Label(Slot.Auto)})" : $"Not holstered: {name}");
            }
            else
            {
                // On an unmarked item, cycling marks it at Auto; on a marked item it advances with
                // Slots.Next.
                Slot next = IsWorn(item) ? Slots.Next(GetSlot(item)) : Slot.Auto;
                SetWorn(item, true, next);
                Message(p, $"{name}: {Slots.Label(next)}");
            }

            // The changed inventory's callback is invoked only for a container, not the player's
            // own inventory.
            if (owner != null && owner != p.GetInventory())
                owner.m_onChanged?.Invoke();
        }

        /// <summary>Right hand if anything's there, else left.</summary>
        private static ItemDrop.ItemData HandItem(Player p)
            => Game.RightItem(p) ?? Game.LeftItem(p);

        private static ItemDrop.ItemData HoveredItem(out Inventory owner)
        {
            owner = null;

            var ui = InventoryGui.instance;
            if (ui == null) return null;

            // The player grid is searched first. owner ends as the inventory of the last active
            // grid searched, even when no item is found.
            return HoveredIn(ui.m_playerGrid, ref owner) ?? HoveredIn(ui.ContainerGrid, ref owner);
        }

        private static ItemDrop.ItemData HoveredIn(InventoryGrid grid, ref Inventory owner)
        {
            var inv = grid != null && grid.gameObject.activeInHierarchy ? grid.GetInventory() : null;
            if (inv == null) return null;

            owner = inv;
            var elements = Game.GridElements(grid);
            if (elements == null) return null;

            int width = inv.GetWidth();
            Vector2 mouse = Input.mousePosition;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                // Row-major tile index: width 8 and position (3,2) give 2*8+3 = 19.
                int slot = item.m_gridPos.y * width + item.m_gridPos.x;
                if (slot < 0 || slot >= elements.Count || elements[slot] == null) continue;

                RectTransform rect = elements[slot].GetElementRectTransform();
                if (rect == null) continue;

                // Local coords keep the hit test independent of the UI scaling.
                if (rect.rect.Contains(rect.InverseTransformPoint(mouse)))
                    return item;
            }

            return null;
        }

        // ---- Helpers ----------------------------------------------------------

        internal static bool TypingSomewhere()
            => (Chat.instance != null && Chat.instance.HasFocus()) ||
               Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() ||
               (Minimap.instance != null && Minimap.IsOpen());

        private static void Message(Player p, string text)
            => p.Message(MessageHud.MessageType.Center, text);
    }
}

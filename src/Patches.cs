/*
 * Harmony patches tie the game's equipment visuals, damage handling and inventory UI into the
 * holster logic. They attach a HolsterVisual to each player's VisEquipment. They blank
 * back-equipped models that the holster draws, or all of them under HideUnworn, and the helmet
 * model when the holster says it is hidden. They record fights and alerts for LocalHolster's
 * combat test, and draw an orange slot badge on inventory tiles of marked items.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace GearManners
{
    /// <summary>Every player's VisEquipment gets a HolsterVisual.</summary>
    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.Awake))]
    internal static class VisEquipment_Awake_Patch
    {
        private static void Postfix(VisEquipment __instance)
        {
            // Only player-flagged equipment on a Humanoid qualifies; the component check prevents
            // a second HolsterVisual.
            if (__instance.m_isPlayer && __instance.GetComponent<Humanoid>() != null &&
                __instance.GetComponent<HolsterVisual>() == null)
                __instance.gameObject.AddComponent<HolsterVisual>();
        }
    }

    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetBackEquipped))]
    internal static class VisEquipment_SetBackEquipped_Patch
    {
        /// <summary>
        /// A prefix that changes the ref arguments before the original runs; setting a hash to 0
        /// means that hand draws nothing on the back.
        /// </summary>
        private static void Prefix(VisEquipment __instance, ref int leftItem, ref int rightItem)
        {
            if (!Settings.Enabled.Value) return;

            HolsterVisual holster = HolsterVisual.For(__instance);
            if (holster == null) return;

            bool all = Settings.HideUnworn.Value;
            if (all || holster.Renders(leftItem)) leftItem = 0;
            if (all || holster.Renders(rightItem)) rightItem = 0;
        }
    }

    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetHelmetEquipped))]
    internal static class VisEquipment_SetHelmetEquipped_Patch
    {
        private static void Prefix(VisEquipment __instance, ref int hash)
        {
            // A zero hash already means no helmet, so there is nothing to suppress.
            if (hash == 0 || !Settings.Enabled.Value) return;

            HolsterVisual holster = HolsterVisual.For(__instance);
            if (holster != null && holster.HelmetHidden) hash = 0;
        }
    }

    /// <summary>
    /// Local player is alerted to an attacker (npc → player): records the time of the alert.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.RPC_OnTargeted))]
    internal static class Player_RPC_OnTargeted_Patch
    {
        private static void Postfix(Player __instance, bool alerted)
        {
            if (alerted && __instance == Player.m_localPlayer)
                LocalHolster.LastAlertedTime = Time.time;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class Character_Damage_Patch
    {
        /// <summary>
        /// Damage marks the attacker, and the RPC_Damage postfix below marks the victim.
        /// Self-inflicted hits mark no one, and MarkFight ignores characters without a holster.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            Character attacker = hit?.GetAttacker();
            if (attacker != null && attacker != __instance) LocalHolster.MarkFight(attacker);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    internal static class Character_RPC_Damage_Patch
    {
        private static void Postfix(Character __instance, HitData hit)
        {
            Character attacker = hit?.GetAttacker();
            if (attacker != null && attacker != __instance) LocalHolster.MarkFight(__instance);
        }
    }

    /// <summary>
    /// Orange badge on any tile whose item is marked worn; recycled, so turning it off hides, never destroys.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
    internal static class InventoryGrid_UpdateGui_Patch
    {
        private const string BadgeName = "GearMannersBadge";
        private static readonly Color Orange = new Color(1f, 0.6f, 0.15f, 1f);

        private static void Postfix(InventoryGrid __instance)
        {
            var ui = InventoryGui.instance;
            // Only the player grid and the container grid get badges.
            if (ui == null || (__instance != ui.m_playerGrid && __instance != ui.ContainerGrid)) return;

            var elements = Game.GridElements(__instance);
            var inv = __instance.GetInventory();
            if (elements == null || inv == null) return;

            bool badges = Settings.Enabled.Value && Settings.InventoryBadges.Value;

            // Every pass, not only when worn: a tile recycled onto a plain item has to stop showing it.
            foreach (var element in elements)
            {
                var old = element != null ? element.transform.Find(BadgeName) : null;
                if (old != null) old.gameObject.SetActive(false);
            }

            // Stale badges are already hidden above, so turning the setting off clears them all on
            // the next refresh.
            if (!badges) return;

            int width = inv.GetWidth();
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (!Marking.IsWorn(item)) continue;

                // Same row-major index as the tile elements list; out-of-range or missing tiles
                // are skipped.
                int slot = item.m_gridPos.y * width + item.m_gridPos.x;
                if (slot < 0 || slot >= elements.Count || elements[slot] == null) continue;

                TMP_Text badge = GetBadge(elements[slot]);
                if (badge == null) continue;

                badge.text = Slots.Badge(Marking.GetSlot(item));
                badge.enabled = true;
                badge.gameObject.SetActive(true);

                Transform t = badge.transform;
                // Moving the badge to the last sibling draws it above the tile's other children.
                if (t.localScale != Vector3.one) t.localScale = Vector3.one;
                if (t.GetSiblingIndex() != t.parent.childCount - 1) t.SetAsLastSibling();
            }
        }

        /// <summary>
        /// One per tile, cloned from the tile's own amount text, so its look matches the game; drawn
        /// bottom-left in orange.
        /// </summary>
        private static TMP_Text GetBadge(InventoryElement el)
        {
            // A tile without amount text gets no badge. The stretched anchors with 4/2 offsets
            // inset the text from the tile edges, and raycastTarget off keeps the badge from
            // catching hover or clicks.
            Transform existing = el.transform.Find(BadgeName);
            if (existing != null) return existing.GetComponent<TMP_Text>();
            if (el.m_amount == null) return null;

            GameObject go = Object.Instantiate(el.m_amount.gameObject, el.transform);
            go.name = BadgeName;

            var rt = (RectTransform)go.transform;
            rt.localScale = Vector3.one;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(4f, 2f);
            rt.offsetMax = new Vector2(-4f, -2f);

            var text = go.GetComponent<TMP_Text>();
            text.alignment = TextAlignmentOptions.BottomLeft;
            text.color = Orange;
            text.raycastTarget = false;
            text.textWrappingMode = TextWrappingModes.NoWrap;

            return text;
        }
    }
}

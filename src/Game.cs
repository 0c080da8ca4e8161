/*
 * Holds the reflection handles the mod uses on game types, together with small helpers built on
 * them. Init binds field accessors for hand items, cached back-item and helmet hashes and
 * inventory grid elements, and it looks up VisEquipment.AttachItem. AttachItem fills that method's
 * arguments by parameter name. The Refresh helpers overwrite the cached hashes. Sleeping, Hash,
 * PrefabName and Info turn humanoids and items into the values other code compares.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GearManners
{
    internal static class Game
    {
        /// <summary>
        /// These accessors are null until Init runs and are then shared by every caller.
        /// </summary>
        public static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem;
        public static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem;
        public static AccessTools.FieldRef<VisEquipment, int> CurrentLeftBackHash;
        public static AccessTools.FieldRef<VisEquipment, int> CurrentRightBackHash;
        public static AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> GridElements;
        public static AccessTools.FieldRef<VisEquipment, int> CurrentHelmetHash;

        private static MethodInfo _attachItem;

        /// <summary>
        /// Only a missing AttachItem is reported; the field refs are bound without a check.
        /// </summary>
        public static void Init()
        {
            RightItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
            LeftItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
            CurrentLeftBackHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLeftBackItemHash");
            CurrentRightBackHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightBackItemHash");
            GridElements = AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");
            CurrentHelmetHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentHelmetItemHash");

            _attachItem = AccessTools.Method(typeof(VisEquipment), "AttachItem");
            if (_attachItem == null)
                Plugin.Log.LogError("VisEquipment.AttachItem not found - nothing will be drawn.");
        }

        // Arguments are matched by name, so equip effects stay off and the item is attached
        // as a back item whatever the exact signature is.
        public static GameObject AttachItem(VisEquipment vis, int hash, int variant, int quality, Transform joint)
        {
            // Returns null when the method was not found or there is no joint, and callers skip
            // such entries.
            if (_attachItem == null || joint == null) return null;

            var ps = _attachItem.GetParameters();
            var args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                switch (ps[i].Name)
                {
                    case "itemHash": args[i] = hash; break;
                    case "variant": args[i] = variant; break;
                    case "joint": args[i] = joint; break;
                    case "enableEquipEffects": args[i] = false; break;
                    case "backAttach": args[i] = true; break;
                    case "quality": args[i] = quality; break;
                    default:
                        // Parameters that are not recognised get their declared default, else a
                        // zeroed value type, else null.
                        args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue
                            : ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType)
                            : null;
                        break;
                }
            }

            // A failure inside the invoked method arrives wrapped, so the inner message is logged
            // when it is present.
            try { return _attachItem.Invoke(vis, args) as GameObject; }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not attach item " + hash + ": " + (e.InnerException?.Message ?? e.Message));
                return null;
            }
        }

        // Resets the cached back item hashes so vanilla refreshes the back joints.
        public static void RefreshVanillaBack(VisEquipment vis)
        {
            if (vis == null) return;
            // -1 makes the cached hash differ from any item's hash, so the next comparison in
            // VisEquipment sees a change.
            CurrentLeftBackHash(vis) = -1;
            CurrentRightBackHash(vis) = -1;
        }

        // Resets the cached helmet hash so vanilla refreshes the helmet.
        public static void RefreshHelmet(VisEquipment vis)
        {
            if (vis != null) CurrentHelmetHash(vis) = -1;
        }

        public static bool Sleeping(Humanoid h)
        {
            if (h == null) return false;

            // A player's flag lives on the Player object; a companion's lives on the ZDO.
            var p = h as Player;
            if (p != null) return p.InBed() || p.IsSleeping();

            ZNetView nv = h.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid() && nv.GetZDO().GetBool(ZDOVars.s_inBed, false)) return true;

            // A companion that is not flagged in bed still counts as sleeping if its AI reports
            // sleep.
            BaseAI ai = h.GetComponent<BaseAI>();
            return ai != null && ai.IsSleeping();
        }

        public static int Hash(ItemDrop.ItemData item)
        {
            // Items are keyed by the stable hash of their drop prefab name, with 0 for a null item
            // or one without a prefab; elsewhere 0 means "none".
            return item?.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;
        }

        public static string PrefabName(ItemDrop.ItemData item)
        {
            return item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
        }

        // Shared data is always taken from the item prefab in ObjectDB.
        public static SharedDataInfo Info(int hash)
        {
            // Both fields come back null when ObjectDB is not ready or the hash is unknown, so
            // callers must handle a null Shared.
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
            var item = go != null ? go.GetComponent<ItemDrop>() : null;
            return new SharedDataInfo(item?.m_itemData?.m_shared, go != null ? go.name : null);
        }
    }

    /// <summary>
    /// Pairs an item's shared data with its prefab name so a single ObjectDB lookup serves both.
    /// </summary>
    internal readonly struct SharedDataInfo
    {
        public readonly ItemDrop.ItemData.SharedData Shared;
        public readonly string PrefabName;
        public SharedDataInfo(ItemDrop.ItemData.SharedData s, string name)
        {
            Shared = s;
            PrefabName = name;
        }
    }
}

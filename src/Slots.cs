using System.Collections.Generic;

namespace GearManners
{
    /// <summary>
    /// Where a worn piece hangs. The numbers are the wire format: Auto is only ever stored on items.
    /// </summary>
    internal enum Slot
    {
        Auto = 0,
        HipLeft = 1,
        HipRight = 2,
        Back = 3,
        BackBig = 4,
        BackBigCross = 5,
        BackSpear = 6,
        BackSpearCross = 7,
        Bow = 8,
        Shield = 9
    }

    /// <summary>What sort of gear an item is, for its slots and its pose.</summary>
    internal enum Kind
    {
        /// <summary>Can't be holstered: armour, food, torches and the like.</summary>
        None,
        /// <summary>Hatchets, pickaxes and other tools: worn, never sheathed, never turned.</summary>
        Tool,
        /// <summary>Swords and knives.</summary>
        Blade,
        /// <summary>Axes and maces: a head on a haft.</summary>
        Hafted,
        TwoHanded,
        Polearm,
        Bow,
        Shield
    }

    /// <summary>One group per way a piece hangs; each has its own offset sliders.</summary>
    internal enum PoseGroup
    {
        HipBladeDown,
        HipHeadUp,
        HipTool,
        Back,
        BackBig,
        BackSpear,
        Bow,
        Shield
    }

    /// <summary>One published piece: the slot it hangs in and the item drawn there.</summary>
    internal struct Entry
    {
        public Slot Slot;
        public int Hash;
        public int Variant;
        public int Quality;
    }

    /// <summary>
    /// The rules tying items, slots and pose groups together.
    /// </summary>
    internal static class Slots
    {
        private static readonly string[] _labels =
            { "Auto", "Left hip", "Right hip", "Back", "Big back", "Big back, crossed", "Spear back", "Spear back, crossed", "Bow", "Shield" };
        private static readonly string[] _badges = { "A", "HL", "HR", "B", "BB", "BX", "SP", "SX", "BW", "SH" };

        /// <summary>Each kind's slots, in the order Compute tries them.</summary>
        private static readonly Dictionary<Kind, Slot[]> _autoOrder = new Dictionary<Kind, Slot[]>
        {
            { Kind.None, new Slot[0] },
            { Kind.Tool, new[] { Slot.HipRight, Slot.HipLeft, Slot.Back } },
            { Kind.Blade, new[] { Slot.HipLeft, Slot.HipRight, Slot.Back } },
            { Kind.Hafted, new[] { Slot.HipRight, Slot.HipLeft, Slot.Back } },
            { Kind.TwoHanded, new[] { Slot.BackBig, Slot.BackBigCross } },
            { Kind.Polearm, new[] { Slot.BackSpear, Slot.BackSpearCross } },
            { Kind.Bow, new[] { Slot.Bow } },
            { Kind.Shield, new[] { Slot.Shield } }
        };

        /// <summary>
        /// From the item's type, then its skill: hatchets (wood cutting) and pickaxes are tools
        /// whatever their grip, spears and atgeirs are polearms.
        /// </summary>
        public static Kind KindOf(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null) return Kind.None;
            switch (shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Shield: return Kind.Shield;
                case ItemDrop.ItemData.ItemType.Bow: return Kind.Bow;
                case ItemDrop.ItemData.ItemType.Tool: return Kind.Tool;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    break;
                default: return Kind.None;
            }

            switch (shared.m_skillType)
            {
                case Skills.SkillType.WoodCutting:
                case Skills.SkillType.Pickaxes: return Kind.Tool;
                case Skills.SkillType.Polearms:
                case Skills.SkillType.Spears: return Kind.Polearm;
            }

            if (shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon) return Kind.TwoHanded;
            return shared.m_skillType == Skills.SkillType.Axes || shared.m_skillType == Skills.SkillType.Clubs
                ? Kind.Hafted
                : Kind.Blade;
        }

        /// <summary>The slots Rig builds a mirrored joint for, on the other side of their anchor.</summary>
        public static bool IsMirrored(Slot slot) =>
            slot == Slot.HipLeft || slot == Slot.BackBigCross || slot == Slot.BackSpearCross;

        public static bool IsHip(Slot slot) => slot == Slot.HipLeft || slot == Slot.HipRight;

        public static IEnumerable<Slot> AutoOrder(Kind kind) => _autoOrder[kind];

        public static PoseGroup GroupFor(Slot slot, Kind kind)
        {
            switch (slot)
            {
                case Slot.HipLeft:
                case Slot.HipRight:
                    return kind == Kind.Tool ? PoseGroup.HipTool
                        : kind == Kind.Hafted ? PoseGroup.HipHeadUp
                        : PoseGroup.HipBladeDown;
                case Slot.BackBig:
                case Slot.BackBigCross: return PoseGroup.BackBig;
                case Slot.BackSpear:
                case Slot.BackSpearCross: return PoseGroup.BackSpear;
                case Slot.Bow: return PoseGroup.Bow;
                case Slot.Shield: return PoseGroup.Shield;
                default: return PoseGroup.Back;
            }
        }

        /// <summary>The slot's name in messages to the player.</summary>
        public static string Label(Slot slot) => _labels[(int)slot];

        /// <summary>Auto, then each slot in turn, then Auto again.</summary>
        public static Slot Next(Slot slot) => (Slot)(((int)slot + 1) % _labels.Length);

        /// <summary>The short text on a worn item's inventory tile.</summary>
        public static string Badge(Slot slot) => _badges[(int)slot];
    }
}

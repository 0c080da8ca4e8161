/*
 * Holds every setting of the plug-in in static fields, filled by one call to Bind in fixed
 * sections and keys. Two counters only ever rise: LayoutRevision when Enabled or HideUnworn
 * changes, and OffsetRevision when any offset slider of any pose group changes. Anything holding
 * an earlier value can therefore tell that a change happened since. For every PoseGroup value,
 * BindOffsets binds an Adjust toggle and six sliders. The sliders' ConfigurationManagerAttributes
 * follow the toggle, so the settings window lists them only while Adjust is on. Bind must run
 * before For or before any field is read.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace GearManners
{
    /// <summary>
    /// Every setting, bound once by Plugin.Awake. The revisions tell the visuals what to redo.
    /// </summary>
    internal static class Settings
    {
        public static ConfigEntry<bool> Enabled, HideUnworn, InventoryBadges, SoundsEnabled, DebugLog;
        public static ConfigEntry<KeyboardShortcut> MarkKey, SlotKey;
        public static ConfigEntry<bool> HideSleeping, HideSitting, HideSwimming, HideIndoors, HideInDungeons;
        public static ConfigEntry<bool> HideHelmetCalm, HelmetWhileArmed;
        public static ConfigEntry<float> HelmetCalmSeconds;
        public static ConfigEntry<bool> PutAwayGround, PutAwayChair, PutAwaySteering, PutAwayRiding, PutAwayEmote, DrawAfter;
        public static ConfigEntry<bool> CompanionsFollow, SheatheCalm;
        public static ConfigEntry<float> SheatheCalmSeconds;

        /// <summary>Rises when a setting changes what is drawn where.</summary>
        public static int LayoutRevision;
        /// <summary>Rises when any offset slider changes.</summary>
        public static int OffsetRevision;

        /// <summary>
        /// Gets one entry per PoseGroup value from Bind. For throws KeyNotFoundException for a
        /// group before Bind has filled it.
        /// </summary>
        private static readonly Dictionary<PoseGroup, OffsetSliders> _offsets = new Dictionary<PoseGroup, OffsetSliders>();

        public static OffsetSliders For(PoseGroup group) => _offsets[group];

        public static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("General", "Enabled", true, "Turns the whole mod on or off.");
            MarkKey = cfg.Bind("General", "MarkKey", new KeyboardShortcut(KeyCode.G), "Marks the item in your hands, or the hovered one in the inventory, as worn or not.");
            SlotKey = cfg.Bind("General", "SlotKey", new KeyboardShortcut(KeyCode.H), "Moves a worn item to its next slot.");
            HideUnworn = cfg.Bind("General", "HideUnworn", false, "The game's own back model drops unworn gear too.");
            InventoryBadges = cfg.Bind("General", "InventoryBadges", true, "Shows the slot on worn items' inventory tiles.");
            SoundsEnabled = cfg.Bind("General", "SoundsEnabled", true, "Plays the holster and draw sounds.");
            DebugLog = cfg.Bind("General", "DebugLog", false, "Logs extra detail.");

            HideSleeping = cfg.Bind("Hiding", "HideSleeping", true, "Hides worn gear while sleeping.");
            HideSitting = cfg.Bind("Hiding", "HideSitting", false, "Hides worn gear while sitting or attached.");
            HideSwimming = cfg.Bind("Hiding", "HideSwimming", true, "Hides worn gear while swimming.");
            HideIndoors = cfg.Bind("Hiding", "HideIndoors", false, "Hides worn gear in shelter.");
            HideInDungeons = cfg.Bind("Hiding", "HideInDungeons", false, "Hides worn gear in dungeons.");

            HideHelmetCalm = cfg.Bind("Helmet", "HideHelmetCalm", false, "Takes the helmet off when there is no fight.");
            // Limited to 1 to 300 seconds; the entry clamps values outside that range, including
            // ones read from the file.
            HelmetCalmSeconds = cfg.Bind("Helmet", "HelmetCalmSeconds", 20f,
                new ConfigDescription("Seconds since the last fight before the helmet comes off.", new AcceptableValueRange<float>(1f, 300f)));
            HelmetWhileArmed = cfg.Bind("Helmet", "HelmetWhileArmed", true, "Keeps the helmet on while a weapon is in hand.");

            PutAwayGround = cfg.Bind("PutAway", "PutAwayGround", true, "Puts hand items away when sitting on the ground.");
            PutAwayChair = cfg.Bind("PutAway", "PutAwayChair", true, "Puts hand items away when sitting in a chair.");
            PutAwaySteering = cfg.Bind("PutAway", "PutAwaySteering", true, "Puts hand items away when steering a ship.");
            PutAwayRiding = cfg.Bind("PutAway", "PutAwayRiding", false, "Puts hand items away when riding.");
            PutAwayEmote = cfg.Bind("PutAway", "PutAwayEmote", true, "Puts hand items away when emoting.");
            DrawAfter = cfg.Bind("PutAway", "DrawAfter", true, "Draws the gear that was out again when the reason ends.");
            SheatheCalm = cfg.Bind("PutAway", "SheatheCalm", false, "Sheathes weapons after a calm spell.");
            SheatheCalmSeconds = cfg.Bind("PutAway", "SheatheCalmSeconds", 30f,
                new ConfigDescription("Seconds of calm before weapons are sheathed.", new AcceptableValueRange<float>(5f, 600f)));

            // The 30 m figure is part of the description only; nothing here checks distance.
            CompanionsFollow = cfg.Bind("Companions", "CompanionsFollow", true, "Companions within 30 m follow your sheathe key.");

            // Only these two settings raise LayoutRevision here; the hiding and put-away settings
            // raise no revision.
            Enabled.SettingChanged += (s, e) => LayoutRevision++;
            HideUnworn.SettingChanged += (s, e) => LayoutRevision++;

            // Binds one "Offsets.<group>" section per enum value, in the enum's order.
            foreach (PoseGroup group in Enum.GetValues(typeof(PoseGroup)))
                _offsets[group] = BindOffsets(cfg, group);
        }

        private static OffsetSliders BindOffsets(ConfigFile cfg, PoseGroup group)
        {
            string section = "Offsets." + group;
            var o = new OffsetSliders();
            // Bound before the sliders because Slider reads its value, so a file that already has
            // Adjust set to true starts with the sliders listed.
            o.Adjust = cfg.Bind(section, "Adjust", false, "Shows this group's sliders.");
            // Position sliders run from -0.5 to 0.5 m, and angle sliders from -180 to 180 degrees;
            // all default to 0.
            o.Right = Slider(cfg, o, section, "Right", 0.5f, "Metres toward the character's right.");
            o.Up = Slider(cfg, o, section, "Up", 0.5f, "Metres up.");
            o.Forward = Slider(cfg, o, section, "Forward", 0.5f, "Metres forward.");
            o.Tilt = Slider(cfg, o, section, "Tilt", 180f, "Degrees about the right axis.");
            o.Turn = Slider(cfg, o, section, "Turn", 180f, "Degrees about the up axis.");
            o.Lean = Slider(cfg, o, section, "Lean", 180f, "Degrees about the forward axis.");

            o.Adjust.SettingChanged += (s, e) =>
            {
                // Writes into the same attribute objects that sit in the sliders' tags, so the
                // settings window sees the change without rebinding.
                foreach (ConfigurationManagerAttributes a in o.SliderAttrs) a.Browsable = o.Adjust.Value;
            };
            foreach (ConfigEntry<float> slider in o.All())
                slider.SettingChanged += (s, e) => OffsetRevision++;
            return o;
        }

        private static ConfigEntry<float> Slider(ConfigFile cfg, OffsetSliders o, string section, string key, float range, string what)
        {
            // The same object goes into both SliderAttrs and the description's tags. That shared
            // reference is what lets the Adjust handler switch the slider's visibility later.
            var attrs = new ConfigurationManagerAttributes { Browsable = o.Adjust.Value };
            o.SliderAttrs.Add(attrs);
            return cfg.Bind(section, key, 0f, new ConfigDescription(what, new AcceptableValueRange<float>(-range, range), attrs));
        }
    }

    /// <summary>
    /// The plug-in's own copy of the class the settings window reads, by its name, from a setting's tags.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>Whether the settings window lists the setting.</summary>
        public bool? Browsable;
    }
}

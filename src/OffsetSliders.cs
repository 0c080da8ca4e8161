/*
 * Holds one pose group's six float offset entries, read by Pose.ApplyOffsets as a position (Right,
 * Up, Forward) and an Euler rotation (Tilt, Turn, Lean).
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace GearManners
{
    /// <summary>
    /// Position and rotation offset sliders for one pose group.
    /// </summary>
    internal sealed class OffsetSliders
    {
        public ConfigEntry<bool> Adjust;
        public ConfigEntry<float> Right, Up, Forward, Tilt, Turn, Lean;
        public readonly List<ConfigurationManagerAttributes> SliderAttrs =
            new List<ConfigurationManagerAttributes>();

        public Vector3 Position => new Vector3(Right.Value, Up.Value, Forward.Value);
        /// <summary>
        /// On mirrored mounts, ApplyOffsets negates Right, Turn and Lean, so both sides share one
        /// setting.
        /// </summary>
        public Vector3 Euler    => new Vector3(Tilt.Value, Turn.Value, Lean.Value);

        public IEnumerable<ConfigEntry<float>> All()
        {
            yield return Right; yield return Up; yield return Forward;
            yield return Tilt;  yield return Turn; yield return Lean;
        }
    }
}

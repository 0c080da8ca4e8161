using System;
using System.Collections.Generic;
using UnityEngine;

namespace GearManners
{
    /// <summary>
    /// The joint a piece hangs from, the character's frame expressed in that joint, and
    /// whether the joint is a mirrored copy.
    /// </summary>
    internal sealed class Mount
    {
        public Transform Joint;
        /// <summary>
        /// Maps a character-space direction into Joint's local space.
        /// </summary>
        public Quaternion Frame;
        public bool Mirrored;
    }

    internal static class Rig
    {
        const string Prefix = "GearManners_";

        /// <summary>
        /// Resolves a slot to the joint its piece is parented to. Mirrored slots get a
        /// child joint under the game's anchor that reflects it to the other side of the
        /// character.
        /// </summary>
        public static Mount Resolve(VisEquipment vis, Slot slot)
        {
            var anchor = Anchor(vis, slot);
            // Callers get null for an unmatched slot, a missing anchor, or a mirror that could not
            // be built.
            if (anchor == null)
                return null;

            Transform joint = anchor;
            bool mirrored = Slots.IsMirrored(slot);
            if (mirrored)
            {
                // Every mirrored joint but the left hip one is moved slightly back.
                var offset = slot == Slot.HipLeft ? 0f : CrossBackOffset;
                // The name depends only on the slot, so later calls find the existing joint, and
                // its back offset is fixed when it is first built.
                joint = GetOrCreateMirror(vis, anchor, Prefix + slot, offset);
                if (joint == null)
                    return null;
            }

            // Frame is recomputed on every call.
            return new Mount
            {
                Joint    = joint,
                Frame    = CharFrameIn(vis, joint),
                Mirrored = mirrored,
            };
        }

        public static Transform Anchor(VisEquipment vis, Slot slot)
        {
            switch (slot)
            {
                // Both hip slots start from the same anchor.
                case Slot.HipLeft:
                case Slot.HipRight:  return vis.m_backTool;
                case Slot.Back:      return vis.m_backMelee;
                case Slot.BackBig:
                case Slot.BackBigCross: return vis.m_backTwohandedMelee;
                case Slot.BackSpear:
                case Slot.BackSpearCross: return vis.m_backAtgeir;
                case Slot.Bow:       return vis.m_backBow;
                case Slot.Shield:    return vis.m_backShield;
                default:             return null;
            }
        }

        const float CrossBackOffset = 0.04f;

        /// <summary>
        /// Rotation that maps a vector in the character's space into this transform's
        /// local space, based on the rest pose wherever the body renderer knows the bones.
        /// </summary>
        public static Quaternion CharFrameIn(VisEquipment vis, Transform t)
        {
            return Quaternion.Inverse(RestInChar(vis, t));
        }

        static Quaternion RestInChar(VisEquipment vis, Transform t)
        {
            // Walk up to the nearest bone with a known rest pose, then compose the local
            // rotations back down. Without one, use the current world pose.
            var character = vis.transform;
            var path = new List<Transform>();
            for (var bone = t; bone != null && bone != character; bone = bone.parent)
            {
                if (TryBoneRest(vis, bone, out var restInChar))
                {
                    // path holds t first and its ancestors after it, so it is walked backward to
                    // compose from the known bone down to t.
                    for (int i = path.Count - 1; i >= 0; i--)
                        restInChar *= path[i].localRotation;
                    return restInChar;
                }
                path.Add(bone);
            }

            // This fallback uses the live pose, so it includes whatever animation is playing at
            // the time of the call.
            return Quaternion.Inverse(character.rotation) * t.rotation;
        }

        /// <summary>
        /// Looks <paramref name="bone"/> up in the body renderer's bone list and returns its
        /// rest rotation in the character's space, from the mesh's bind poses.
        /// </summary>
        static bool TryBoneRest(VisEquipment vis, Transform bone, out Quaternion restInChar)
        {
            restInChar = Quaternion.identity;
            var smr = vis.m_bodyModel;
            if (smr == null || smr.sharedMesh == null)
                return false;

            var i = Array.IndexOf(smr.bones, bone);
            if (i < 0)
                return false;

            var key = smr.sharedMesh.GetInstanceID();
            // The cache is keyed by mesh, so characters sharing a mesh share one entry. A failed
            // read stores null and is never retried.
            if (!_restCache.TryGetValue(key, out var bind))
            {
                try
                {
                    var bindposes = smr.sharedMesh.bindposes;
                    bind = new Quaternion[bindposes.Length];
                    for (int k = 0; k < bindposes.Length; k++)
                        // Each is stored encoding inverse(boneLocalInRenderer); what we
                        // want is boneLocalInRenderer.
                        bind[k] = bindposes[k].inverse.rotation;
                }
                catch { bind = null; }
                _restCache[key] = bind;
            }
            // The bone list can be longer than the bind poses.
            if (bind == null || i >= bind.Length)
                return false;

            // This is the renderer's rotation relative to the character, taken from current world
            // rotations. It lifts the renderer-space rest into character space.
            var charInRenderer = Quaternion.Inverse(vis.transform.rotation)
                               * smr.transform.rotation;
            restInChar = charInRenderer * bind[i];
            return true;
        }

        static readonly Dictionary<int, Quaternion[]> _restCache =
            new Dictionary<int, Quaternion[]>();

        /// <summary>
        /// Creates (or finds) a child of the anchor whose effective pose is the anchor's
        /// reflected across the character's left/right axis, so that gear parented there
        /// sits on the other side. <paramref name="backOffset"/> additionally moves it
        /// toward the character's back.
        /// </summary>
        static Transform GetOrCreateMirror(VisEquipment vis, Transform anchor, string name,
                                           float backOffset)
        {
            // Only direct children are searched. An existing joint is returned as it is, with the
            // offset it was built with.
            var existing = anchor.Find(name);
            if (existing != null)
                return existing;

            // The reflection is done in the parent bone's space, so an anchor without a parent
            // gets no mirror.
            var bone = anchor.parent;
            if (bone == null)
                return null;

            // Reflect across the parent bone's centre line, measured along the character's
            // left-right axis in that bone's space.
            var charFrame = CharFrameIn(vis, bone);
            var axis = (charFrame * Vector3.right).normalized;
            var centre = CentreLine(bone, axis);

            var position = anchor.localPosition;
            // Reflects across the plane where the dot with axis equals centre. Example: with axis
            // x and centre 0.1, x 0.3 becomes -0.1.
            position -= 2 * (Vector3.Dot(position, axis) - centre) * axis;

            // Mirror the rotation by reflecting its vector part across the plane normal to
            // the left-right axis.
            var q = anchor.localRotation;
            var src = new Vector3(q.x, q.y, q.z);
            // A rotation axis is a pseudovector: its part along the normal stays and its in-plane
            // part flips. Keeping w keeps the angle.
            var dst = -src + 2 * Vector3.Dot(src, axis) * axis;
            var rotation = new Quaternion(dst.x, dst.y, dst.z, q.w);

            // Move toward the character's back, scaled from character to bone space.
            if (backOffset != 0f)
            {
                // Uses the same character-to-bone scaling as the offsets in Pose.ApplyOffsets.
                position += charFrame * Vector3.back
                          * (backOffset * Mathf.Abs(vis.transform.lossyScale.x)
                                        / Mathf.Max(Mathf.Abs(bone.lossyScale.x), 1e-4f));
            }

            // Only the x scale is read, so the anchor's scale is treated as uniform. It is floored
            // against division by zero.
            var scale = Mathf.Max(Mathf.Abs(anchor.localScale.x), 0.0001f);

            var t = new GameObject(name).transform;
            t.SetParent(anchor, false);
            // The child's pose is stated in the anchor's space, so the anchor's pose followed by
            // the child's equals the mirrored pose in bone space.
            t.localPosition = Quaternion.Inverse(q) * (position - anchor.localPosition) / scale;
            t.localRotation = Quaternion.Inverse(q) * rotation;
            t.localScale = Vector3.one;

            if (Settings.DebugLog.Value)
                Plugin.Log.LogInfo($"Created mirrored joint {name} under {anchor.name} " +
                                   $"(parent bone {bone.name}, centre offset {centre:0.###}).");
            return t;
        }

        /// <summary>
        /// Where the bone's left-right pair meets: the midpoint, measured along
        /// <paramref name="n"/>, of the first child named with "Left" and its "Right"
        /// counterpart, or zero where the bone has no such pair.
        /// </summary>
        static float CentreLine(Transform bone, Vector3 n)
        {
            for (int i = 0; i < bone.childCount; i++)
            {
                var c = bone.GetChild(i);
                var ci = c.name.IndexOf("Left", StringComparison.OrdinalIgnoreCase);
                // Skips this mod's own joints, whose names may contain Left.
                if (ci < 0 || c.name.StartsWith(Prefix))
                    continue;
                // Swaps the first Left for Right, where 4 is the length of Left. Example: xLeftY
                // pairs with xRightY, compared without regard to case.
                var rightName = c.name.Substring(0, ci) + "Right" + c.name.Substring(ci + 4);
                for (int j = 0; j < bone.childCount; j++)
                {
                    var d = bone.GetChild(j);
                    if (!string.Equals(d.name, rightName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    return Vector3.Dot((c.localPosition + d.localPosition) * 0.5f, n);
                }
            }
            // With no pair, the bone's origin serves as the centre.
            return 0f;
        }
    }
}

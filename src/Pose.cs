using System;
using System.Collections.Generic;
using UnityEngine;

namespace GearManners
{
    /// <summary>
    /// Poses one piece of gear: caches its rest pose relative to its joint, then reapplies
    /// that rest plus the configured offset.
    /// </summary>
    internal static class Pose
    {
        /// <summary>
        /// Captures a piece's rest pose relative to its joint. A hip-worn piece that is not
        /// a tool and whose mesh bounds reveal a blade is first reoriented so that the blade
        /// runs along the character's up axis (or down, unless the group is
        /// <see cref="PoseGroup.HipHeadUp"/>) with its edge toward the character's front.
        /// </summary>
        public static void SetBase(Piece piece, Transform character)
        {
            // Cached for every piece, reoriented or not. ApplyOffsets starts from these values
            // each frame, so SetBase must run before it.
            var t = piece.Go.transform;

            // Only hip-worn pieces other than tools are considered, and only when their
            // mesh bounds yield a blade axis.
            bool hip = Slots.IsHip(piece.Slot) && piece.Kind != Kind.Tool;
            if (hip && TryBladeAxes(piece.Go, out var blade, out var edge, out var length))
            {
                // Frame turns a character-space direction into the joint's space. localRotation
                // and localPosition are also in that space.
                var q = piece.Mount.Frame;
                var character_up    = q * Vector3.up;
                var character_front = q * Vector3.forward;

                // Point the blade along character-up (head up) or character-down, and
                // the edge toward character-front.
                var head_up = piece.Group == PoseGroup.HipHeadUp;
                var up      = head_up ? character_up : -character_up;

                // Take the edge perpendicular to the blade; if the two are parallel, fall
                // back to character-front.
                var cur_blade = t.localRotation * blade;
                var cur_edge  = t.localRotation * edge;
                var flat = Vector3.ProjectOnPlane(cur_edge, cur_blade);
                if (flat.sqrMagnitude < 1.0e-6f)
                    flat = Vector3.ProjectOnPlane(character_front, cur_blade);

                // Read right to left: the current rotation takes blade and edge into joint space,
                // the inverse look rotation sends blade to +Z and edge to +Y, and the outer look
                // rotation sends +Z to the target and +Y toward character-front. Multiplying on
                // the left keeps the change in the joint's space.
                t.localRotation = Quaternion.LookRotation(up, character_front)
                                * Quaternion.Inverse(Quaternion.LookRotation(cur_blade, flat))
                                * t.localRotation;
                // The piece is recentred on the joint, and any position it came with is dropped.
                t.localPosition = Vector3.zero;

                if (head_up)
                {
                    // Lift the piece along character-up by a share of its blade length.
                    var scaledLength = length * Mathf.Abs(t.localScale.x);
                    // length is in the piece's own units, so the x scale converts it to joint
                    // units. Example: length 0.4 at scale 1 gives a lift of 0.3.
                    t.localPosition = character_up * (scaledLength * HipHeadUpLift);
                }
            }

            piece.BasePos = t.localPosition;
            piece.BaseRot = t.localRotation;
        }

        /// <summary>
        /// Fully replaces the transform from the cached rest pose, so offsets do not
        /// accumulate. The position offset is given in the character's frame and scaled by
        /// the character's scale over the joint's world scale; the rotation offset is
        /// expressed in the character's frame as well. Mirrored mounts mirror the offset.
        /// </summary>
        public static void ApplyOffsets(Piece piece, Transform character)
        {
            var t = piece.Go.transform;
            var o = Settings.For(piece.Group);

            var pos = o.Position;
            var euler = o.Euler;
            if (piece.Mount.Mirrored)
            {
                pos.x = -pos.x;
                euler.y = -euler.y;
                euler.z = -euler.z;
            }

            var q = piece.Mount.Frame;
            // Floored so that a zero-scaled joint cannot cause a division by zero.
            var jointScale     = Mathf.Max(Mathf.Abs(piece.Mount.Joint.lossyScale.x), 0.0001f);
            var characterScale = Mathf.Abs(character.lossyScale.x);

            // Example: character scale 1 and joint world scale 0.01 turn a 0.1 offset into 10
            // local units, which is 0.1 in the world.
            t.localPosition = piece.BasePos + q * pos * (characterScale / jointScale);
            // Conjugating by q restates the character-frame rotation in the joint's space. Placing
            // it left of BaseRot turns the piece about the joint's axes rather than its own.
            t.localRotation = q * Quaternion.Euler(euler) * Quaternion.Inverse(q) * piece.BaseRot;
        }

        const int BladePowerIterations = 40;
        const float HipHeadUpLift = 0.75f;

        /// <summary>
        /// Estimates a blade from the corners of the piece's mesh bounds, in the root's
        /// space. The blade is the principal axis of those corners, the edge the second
        /// principal axis; each is pointed toward its farther extent, and the length is the
        /// farther extent along the blade.
        /// </summary>
        static bool TryBladeAxes(GameObject go, out Vector3 blade, out Vector3 edge, out float length)
        {
            blade = edge = Vector3.zero;
            length = 0f;
            var root = go.transform;

            // Corners of every rendered mesh's local bounds, mapped into the root's space.
            var pts = new List<Vector3>(64);
            // Inactive children are skipped. A mesh filter without a renderer is not drawn, so it
            // does not shape the blade.
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>(false))
            {
                if (mf.sharedMesh == null || mf.GetComponent<MeshRenderer>() == null)
                    continue;
                AddCorners(pts, mf.sharedMesh.bounds, mf.transform, root);
            }
            foreach (var smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(false))
            {
                if (smr.sharedMesh == null)
                    continue;
                AddCorners(pts, smr.sharedMesh.bounds, smr.transform, root);
            }
            // Fewer than eight points means no mesh contributed a box.
            if (pts.Count < 8)
                return false;

            // Largest principal axis of the cloud, by power iteration on the covariance
            // matrix. That is the blade axis.
            var centre = Vector3.zero;
            foreach (var p in pts)
                centre += p;
            centre /= pts.Count;

            // The sums are left undivided, since scaling the matrix does not change its axes.
            float xx = 0f, xy = 0f, xz = 0f, yy = 0f, yz = 0f, zz = 0f;
            foreach (var p in pts)
            {
                var d = p - centre;
                xx += d.x * d.x; xy += d.x * d.y; xz += d.x * d.z;
                yy += d.y * d.y; yz += d.y * d.z; zz += d.z * d.z;
            }

            Vector3 MulAxis(Vector3 v) => new Vector3(
                xx * v.x + xy * v.y + xz * v.z,
                xy * v.x + yy * v.y + yz * v.z,
                xz * v.x + yz * v.y + zz * v.z);
            var major = PowerIterate(MulAxis,
                new Vector3(0.3f, 1f, 0.2f));

            // Largest remaining axis, by deflating the first out of the covariance matrix.
            var lam1 = Vector3.Dot(major, MulAxis(major));
            Vector3 MulSpan(Vector3 v) => MulAxis(v) - major * (lam1 * Vector3.Dot(major, v));
            // The cross product starts the search perpendicular to the blade. If major is parallel
            // to the fixed vector, the seed is zero, iteration returns zero, and the check below
            // rejects the piece.
            var span_seed = Vector3.Cross(major, new Vector3(0.2f, 0.1f, 1f));
            var spanDir = PowerIterate(MulSpan, span_seed);

            // Remove any remaining component along the blade axis, then renormalise.
            spanDir = Vector3.ProjectOnPlane(spanDir, major).normalized;
            // Normalising a near-zero vector yields zero, and such pieces are left unposed.
            if (major.sqrMagnitude < 0.5f || spanDir.sqrMagnitude < 0.5f)
                return false;

            // Extent of the corners along each of the two axes.
            float far  = float.MinValue; // +blade side
            float near = float.MaxValue; // -blade side
            float wide  = float.MinValue; // +edge side
            float slim = float.MaxValue; // -edge side
            // Projections are measured from the piece's own origin, not from the centre. The blade
            // therefore points to the side farther from the origin, and length is the
            // origin-to-tip distance.
            foreach (var p in pts)
            {
                float s = Vector3.Dot(p, major);
                float e = Vector3.Dot(p, spanDir);
                far  = Mathf.Max(far,  s);
                near = Mathf.Min(near, s);
                wide  = Mathf.Max(wide,  e);
                slim  = Mathf.Min(slim,  e);
            }

            // Point each axis toward its farther extent.
            blade  = far  >= -near ? major   : -major;
            length = Mathf.Max(far, -near);
            edge   = wide >= -slim ? spanDir : -spanDir;
            // A piece shorter than 1e-4 along the blade is rejected.
            return length > 1.0e-4f;
        }

        /// <summary>
        /// Repeatedly applies <paramref name="mul"/> to a normalised vector, stopping early
        /// when the result vanishes.
        /// </summary>
        static Vector3 PowerIterate(Func<Vector3, Vector3> mul, Vector3 v)
        {
            v.Normalize();
            for (int i = 0; i < BladePowerIterations; i++)
            {
                var w = mul(v);
                // A vanishing product leaves the last vector unchanged as the result.
                if (w.sqrMagnitude < 1.0e-12f)
                    break;
                v = w.normalized;
            }
            return v;
        }

        static void AddCorners(List<Vector3> pts, Bounds b, Transform from, Transform root)
        {
            var c = b.center;
            var e = b.extents;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i choose the sign on x, y and z, giving all eight corners.
                var local = new Vector3(
                    c.x + ((i & 1) != 0 ? e.x : -e.x),
                    c.y + ((i & 2) != 0 ? e.y : -e.y),
                    c.z + ((i & 4) != 0 ? e.z : -e.z));
                // Mapping through world space includes any scale or rotation between the mesh and
                // the root.
                pts.Add(root.InverseTransformPoint(from.TransformPoint(local)));
            }
        }
    }
}

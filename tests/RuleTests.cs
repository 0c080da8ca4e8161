/*
 * Checks the holster rules in two ways: driving a running host with command strings through Run
 * and reading its text report through Show, and building small GameObject rigs by hand to test the
 * mount and pose maths directly. Item prefabs are looked up through Hash, so the expected strings
 * are built from the same hashes the code stores.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace GearManners.Tests
{
    /// <summary>The rules the jobs rest on.</summary>
    public class RuleTests : HostTest
    {
        [Fact]
        public void Parse_KeepsWholeEntriesInSlotRangeAndDropsOtherVersions()
        {
            var e = new List<Entry>();
            // Expected kept entries: 3 becomes Back, and 6 becomes BackSpear even with an extra
            // trailing field. The "x" variant on the -678 entry is read as 0, yet that entry is
            // still kept. The slot 0, slot 10, two-field and "bad" entries do not appear in the
            // result.
            LocalHolster.Parse("1|3:12345:0:2;5:-678:x:1;0:5:0:0;10:5:0:0;4:0:0:0;2:7;bad:1:0:0;6:9:1:1:extra", e);
            Assert.Equal(new[] { (Slot.Back, 12345, 0, 2), (Slot.BackBigCross, -678, 0, 1), (Slot.BackSpear, 9, 1, 1) },
                         e.Select(x => (x.Slot, x.Hash, x.Variant, x.Quality)));

            // The list still holds three entries here, so an empty result shows that Parse clears
            // it before rejecting the "2|" prefix.
            LocalHolster.Parse("2|3:12345:0:2", e);
            Assert.Empty(e);
        }

        [Fact]
        public void Compute_ExplicitSlotsFirstContestedToAutoAndNoFreeSlotLeftOut()
        {
            Run("give player Axe", "give player Sword", "give player Sword", "give player Shield", "give player Shield");
            List<ItemDrop.ItemData> items = Host.Player.GetInventory().GetAllItems();
            // No slot argument leaves the item on Auto, so it is placed after the explicit marks.
            Marking.SetWorn(items[0], true);
            Marking.SetWorn(items[1], true, Slot.HipRight);
            Marking.SetWorn(items[2], true, Slot.HipRight);
            Marking.SetWorn(items[3], true);
            Marking.SetWorn(items[4], true);
            // The wait gives the host time to recompute the holster string before it is read.
            Run("wait 0.2");

            int sword = Hash("Sword");
            // Traced: the first sword takes its explicit HipRight (2); the Axe then takes HipLeft
            // (1); the second sword was also marked HipRight, so it moves to the next free slot in
            // the Blade order, Back (3); only one Shield slot (9) exists, so the second shield is
            // left out.
            Assert.Contains($"Items \"1|2:{sword}:0:1;1:{Hash("Axe")}:0:1;3:{sword}:0:1;9:{Hash("Shield")}:0:1\"", Show());
        }

        [Fact]
        public void Marking_MovesTheOldKeyAcross()
        {
            var item = new ItemDrop.ItemData();
            // The value under the old key must be read as the slot, removed, and also count as
            // marked worn.
            item.m_customData["Sheathed.Slot"] = "Back";

            Assert.Equal(Slot.Back, Marking.GetSlot(item));
            Assert.False(item.m_customData.ContainsKey("Sheathed.Slot"));
            Assert.True(Marking.IsWorn(item));
        }

        [Fact]
        public void Slots_KindsFromTypeAndSkillAndTheirAutoOrders()
        {
            Kind Of(string id) => Slots.KindOf(ObjectDB.instance.GetItemPrefab(Hash(id)).GetComponent<ItemDrop>().m_itemData.m_shared);
            Assert.Equal(new[] { Kind.Blade, Kind.Hafted, Kind.Tool, Kind.TwoHanded, Kind.Polearm, Kind.Bow, Kind.Shield, Kind.None, Kind.None },
                         new[] { "Sword", "Axe", "Pickaxe", "Battleaxe", "Atgeir", "Bow", "Shield", "Helmet", "Torch" }.Select(Of));

            Assert.Equal(new[] { Slot.HipLeft, Slot.HipRight, Slot.Back }, Slots.AutoOrder(Kind.Blade));
            Assert.Empty(Slots.AutoOrder(Kind.None));
            // Shield is the last slot, so stepping past it wraps back to Auto.
            Assert.Equal(Slot.Auto, Slots.Next(Slot.Shield));
        }

        [Fact]
        public void AutoHolster_BedOverCraftingOverAttachedAndRedrawsOnlyWhatWasOut()
        {
            // With crafting and chair still on after leaving bed, the sword is back in hand;
            // turning crafting off leaves only the chair, which hides it.
            Run("give player Sword", "equip player Sword", "state player bed on", "state player crafting on", "state player chair on", "state player bed off");
            Assert.Contains("hands: right Iron sword", Show());
            Run("state player crafting off");
            Assert.Contains("hidden: right Iron sword", Show());

            // Already away when the player sat down: it stays away.
            Run("state player chair off", "press hide", "state player sitting on", "state player sitting off");
            Assert.Contains("hidden: right Iron sword", Show());

            // Bed only marks: gear the player put away in bed comes out after.
            Run("press hide", "state player bed on", "press hide", "state player bed off");
            Assert.Contains("hands: right Iron sword", Show());
        }

        [Fact]
        public void AutoHolster_ALeftToolKeepsTheLeftHandOut()
        {
            Run("give player Sword", "give player Pickaxe", "equip player Sword", "set SheatheCalm true", "set SheatheCalmSeconds 5");
            // Set directly on the field, so the pickaxe is held in the left hand without an equip
            // command.
            Host.Player.m_leftItem = Host.Player.GetInventory().GetAllItems()[1];
            // Eleven seconds is well past the five-second calm delay set above.
            Run("wait 11");
            Assert.Contains("hands: right -, left Antler pickaxe; hidden: right Iron sword", Show());
        }

        [Fact]
        public void Rig_MirrorsTheAnchorAcrossTheBonesCentreLine()
        {
            var root = new GameObject("Rig");
            // Inactive, so components added below are not woken until the rig is fully built.
            root.SetActive(false);
            var vis = root.AddComponent<VisEquipment>();
            var bone = Example.Host.Bone("Hips", root.transform, 0f, 0f, 0f);
            Example.Host.Bone("LeftLeg", bone, 0f, 0f, 0f);
            Example.Host.Bone("RightLeg", bone, 0.2f, 0f, 0f);
            // The legs sit at x 0 and 0.2, giving a centre line of 0.1; the tool at 0.3 mirrors to
            // 2 × 0.1 − 0.3 = −0.1.
            vis.m_backTool = Example.Host.Bone("Tool", bone, 0.3f, 0f, 0f, 30f);

            Mount m = Rig.Resolve(vis, Slot.HipLeft);
            Assert.True(m.Mirrored);
            Assert.Equal(-0.1f, m.Joint.position.x, 4);
            Vector3 right = m.Joint.rotation * Vector3.right;
            // The mirrored joint's right axis ends at (0.866, −0.5), a 30-degree tilt below x.
            Assert.Equal(0.866f, right.x, 3);
            Assert.Equal(-0.5f, right.y, 3);
        }

        private static Piece Blade(PoseGroup group, bool mirrored)
        {
            var character = new GameObject("Character").transform;
            var joint = new GameObject("Joint").transform;
            joint.SetParent(character, false);
            var go = new GameObject("Blade");
            go.transform.SetParent(joint, false);
            // Grip at the origin, 1 long along +x, edge along +y.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(new Vector3(0.5f, 0.05f, 0f), new Vector3(1f, 0.2f, 0.02f)) };
            go.AddComponent<MeshRenderer>();
            // An identity Frame means the pose depends only on the joint and the group.
            var piece = new Piece { Go = go, Slot = Slot.HipRight, Kind = Kind.Blade, Group = group, Mount = new Mount { Joint = joint, Frame = Quaternion.identity, Mirrored = mirrored } };
            Pose.SetBase(piece, character);
            return piece;
        }

        [Fact]
        public void Pose_HipBladeDownAndHeadUpLiftedByThreeQuartersOfTheBlade()
        {
            Piece down = Blade(PoseGroup.HipBladeDown, false);
            // Down: the blade's length (+x) points to −y and its edge (+y) turns to +z, with the
            // grip left at height 0.
            Assert.Equal(-1f, (down.BaseRot * Vector3.right).y, 3);
            Assert.Equal(1f, (down.BaseRot * Vector3.up).z, 3);
            Assert.Equal(0f, down.BasePos.y, 3);

            Piece up = Blade(PoseGroup.HipHeadUp, false);
            Assert.Equal(1f, (up.BaseRot * Vector3.right).y, 3);
            // The blade is 1 long, so lifting by three quarters gives 0.75.
            Assert.Equal(0.75f, up.BasePos.y, 3);
        }

        [Fact]
        public void Pose_OffsetsAreMirroredOnAMirroredMount()
        {
            Run("set Offsets.HipBladeDown Right 0.1", "set Offsets.HipBladeDown Turn 90");
            Piece p = Blade(PoseGroup.HipBladeDown, true);
            // Offsets are applied relative to the character transform, the joint's parent.
            Pose.ApplyOffsets(p, p.Mount.Joint.parent);
            // A Right offset of 0.1 comes out as −0.1 because the mount is mirrored.
            Assert.Equal(-0.1f, p.Go.transform.localPosition.x, 3);
            Assert.Equal(-1f, (p.Go.transform.localRotation * Vector3.forward).z, 3);
        }

        [Fact]
        public void HolsterVisual_RebuildsAPieceDestroyedElsewhere()
        {
            // Marking the sword with no slot puts it in the first Blade slot, HipLeft.
            Run("give player Sword", "equip player Sword", "press mark", "press hide");
            // Removes the visual piece from under the player, leaving the holster state unchanged.
            Object.Destroy(Host.Player.GetComponentsInChildren<Transform>().First(t => t.name == "Sword").gameObject);
            Run("wait 0.2");
            Assert.Contains("drawn: Sword on GearManners_HipLeft", Show());
        }
    }
}

/*
 * Plays each scripted job through the example host and checks what it prints, what its show dump
 * reports and what it writes to the config file. Run sends host commands in order and returns
 * their output, and Show returns a dump of one character's state. The tests in this class read
 * that output only as strings, so each test depends on the exact wording and number formats the
 * host prints. The host's world state carries over between the Run and Show calls within one test,
 * so later assertions build on the steps before them.
 */
using System.IO;
using Xunit;

namespace GearManners.Tests
{
    /// <summary>One test a job of ../shared/JOBS.md, played through the example host.</summary>
    public class JobTests : HostTest
    {
        [Fact]
        public void Load_BindsSettingsToTheFileAndGivesPlayerEquipmentAHolsterVisual()
        {
            // The host is already loaded before the test body runs, so only its load output, the
            // saved default and the components on both characters are checked.
            Assert.Contains("[Info   :GearManners] GearManners 0.9.0 loaded.", Out.ToString());
            Assert.Contains("SheatheCalmSeconds = 30", File.ReadAllText(Host.Plugin.Config.ConfigFilePath));
            Assert.NotNull(Host.Player.GetComponent<HolsterVisual>());
            Assert.NotNull(Host.Companion.GetComponent<HolsterVisual>());
        }

        [Fact]
        public void MarkKey_TogglesWornOnTheHandItemAndSaysSo()
        {
            // The first mark press happens before anything is equipped, so it gives the
            // empty-hands message. The next two presses mark the sword and then unmark it, and the
            // last press tries the torch.
            string o = Run("give player Sword", "give player Torch", "press mark", "equip player Sword", "press mark",
                           "press mark", "equip player Torch", "press mark");
            Assert.Contains("[message] Nothing in your hands to holster.", o);
            Assert.Contains("[message] Holstered: Iron sword (Auto)", o);
            Assert.Contains("[message] Not holstered: Iron sword", o);
            Assert.Contains("[message] Torch can't be holstered.", o);
        }

        [Fact]
        public void SlotKey_MarksAtAutoThenMovesToTheNextSlot()
        {
            // Two presses on the same item show the order: the first press marks it at Auto, and
            // the second moves it to Left hip.
            string o = Run("give player Sword", "equip player Sword", "press slot", "press slot");
            Assert.Contains("[message] Iron sword: Auto", o);
            Assert.Contains("[message] Iron sword: Left hip", o);
        }

        [Fact]
        public void Publish_WornItemsNotInHandGoOnTheZdoAndNothingWhenOff()
        {
            // The axe is marked but still in hand, so only the sword is expected on the zdo.
            // Swimming is what turns Hide on.
            Run("give player Sword", "give player Axe", "equip player Sword", "press mark", "equip player Axe", "press mark",
                "state player swimming on");
            Assert.Contains($"Items \"1|1:{Hash("Sword")}:0:1\", Hide True", Show());

            // The same world is expected to publish an empty list once Enabled is false.
            Run("set Enabled false");
            Assert.Contains("Items \"\", Hide False, HelmetOff False", Show());
        }

        [Fact]
        public void Draw_AttachesToEachSlotsJointAndTheBackModelDropsIt()
        {
            // The shield is equipped but never marked, yet the back model is expected to carry it
            // on the left.
            Run("give player Sword", "give player Axe", "give player Shield", "equip player Sword", "press mark",
                "equip player Axe", "press mark", "equip player Shield", "press hide");
            string o = Show();
            Assert.Contains("drawn: Sword on GearManners_HipLeft at (0.00, 0.00, 0.00)", o);
            Assert.Contains("drawn: Axe on BackTool_attach at (-0.07, 0.40, 0.00)", o);
            Assert.Contains("back model: left Shield, right -", o);

            // With HideUnworn set, the unmarked shield leaves the back model.
            Assert.Contains("back model: left -, right -", Run("set HideUnworn true", "show"));
            // A Right offset of 0.1 is expected to move the left-hip sword to x -0.10 and y 0.02,
            // not to x +0.10.
            Assert.Contains("drawn: Sword on GearManners_HipLeft at (-0.10, 0.02, 0.00)", Run("set Offsets.HipBladeDown Right 0.1", "show"));
        }

        [Fact]
        public void Hide_DrawnGearWhileSwimming()
        {
            // The sword is marked and then put away by the hide press, so it is drawn on the hip
            // when swimming starts.
            Run("give player Sword", "equip player Sword", "press mark", "press hide", "state player swimming on");
            string o = Show();
            Assert.Contains("Hide True", o);
            Assert.Matches(@"drawn: Sword on GearManners_HipLeft .*\), hidden", o);

            Assert.Matches(@"drawn: Sword .*\), shown", Run("state player swimming off", "show"));
        }

        [Fact]
        public void Helmet_OffWhenCalmOnAfterAFightOrAnAlert()
        {
            // A wait of 2.5 seconds is longer than the 2-second calm time, so the helmet model is
            // expected to be off.
            Run("give player Helmet", "equip player Helmet", "set HideHelmetCalm true", "set HelmetCalmSeconds 2", "wait 2.5");
            Assert.Contains("HelmetOff True", Show());
            Assert.Contains("helmet: Bronze helmet, model off", Show());

            // Hitting, being hit and targeting each bring the model back on, and each 2.5-second
            // wait turns it off again.
            Assert.Contains("model on", Run("hit player enemy", "show"));
            Assert.Contains("model off", Run("wait 2.5", "show"));
            Assert.Contains("model on", Run("hit enemy player", "show"));
            Assert.Contains("model off", Run("wait 2.5", "show"));
            Assert.Contains("model on", Run("target", "show"));
        }

        [Fact]
        public void Badges_OnWornTilesOfBothGridsUntilUnmarkedOrOff()
        {
            // The sword is marked with the mark key. The bow is marked with the slot key, whose
            // first press marks at Auto, so both show the A badge.
            string o = Run("give player Sword", "give chest Bow", "container open", "hover Sword", "press mark",
                           "hover Bow", "press slot", "show");
            Assert.Contains("badges on the player grid: Iron sword A", o);
            Assert.Contains("badges on the container grid: Fine bow A", o);

            Assert.Contains("badges on the player grid: none", Run("hover Sword", "press mark", "show"));
            Assert.Contains("badges on the container grid: none", Run("set InventoryBadges false", "show"));
        }

        [Fact]
        public void Sounds_HolsterThenDrawAndNoneWhenOff()
        {
            // Each hide press toggles the state: the first plays the holster sound, and the second
            // plays the draw sound.
            Run("give player Sword", "equip player Sword", "press mark");
            Assert.Contains("[sound] holster", Run("press hide"));
            Assert.Contains("[sound] draw", Run("press hide"));
            Assert.DoesNotContain("[sound]", Run("set SoundsEnabled false", "press hide", "press hide"));
        }

        [Fact]
        public void PutAway_WhileSittingAndDrawAgainAfter()
        {
            // Sitting empties both hands and keeps the sword as the hidden right-hand item, and
            // standing puts it back in hand.
            Run("give player Sword", "equip player Sword", "state player sitting on");
            Assert.Contains("hands: right -, left -; hidden: right Iron sword", Show());
            Run("state player sitting off");
            Assert.Contains("hands: right Iron sword", Show());
        }

        [Fact]
        public void SheatheCalm_PutsWeaponsAwayButNotTools()
        {
            // The wait of 5.5 seconds passes the 5-second calm time for the sword, while the
            // pickaxe stays in hand even after 11 seconds.
            Run("give player Sword", "give player Pickaxe", "equip player Sword", "set SheatheCalm true", "set SheatheCalmSeconds 5", "wait 5.5");
            Assert.Contains("hidden: right Iron sword", Show());
            Run("equip player Pickaxe", "wait 11");
            Assert.Contains("hands: right Antler pickaxe", Show());
        }

        [Fact]
        public void Companions_FollowTheSheatheKeySitAndShowTheirWornGear()
        {
            // The companion's axe is marked through its own container, and the assertion expects
            // it to stay in hand after the hide press while the companion is 40 units away.
            Run("give companion Axe", "equip companion Axe", "container companion", "hover Axe", "press mark", "inventory close",
                "give player Sword", "equip player Sword", "move companion 40 0", "press hide");
            Assert.Contains("hands: right Bronze axe", Show("Companion"));

            // The companion is moved to 3 units before two more hide presses, after which its axe
            // is expected to be hidden and drawn on the back.
            Run("move companion 3 0", "press hide", "press hide");
            string o = Show("Companion");
            Assert.Contains("hidden: right Bronze axe", o);
            Assert.Contains($"Items \"1|2:{Hash("Axe")}:0:1\"", o);
            Assert.Contains("drawn: Axe on BackTool_attach", o);

            // Sitting is expected to empty the companion's hands as it does the player's, and
            // standing puts the axe back in them.
            Run("equip companion Axe", "state companion sitting on");
            Assert.Contains("hands: right -", Show("Companion"));
            Run("state companion sitting off");
            Assert.Contains("hands: right Bronze axe", Show("Companion"));
        }

        [Fact]
        public void Settings_OffClearsEverythingAdjustShowsSlidersAndChangesAreSaved()
        {
            // Badges are checked with the inventory open, first while Enabled is still on.
            Run("give player Sword", "equip player Sword", "press mark", "press hide", "inventory open");
            Assert.Contains("badges on the player grid: Iron sword A", Run("show"));

            string o = Run("set Enabled false", "show");
            Assert.DoesNotContain("drawn:", o);
            Assert.Contains("badges on the player grid: none", o);

            // The line for Offsets.Bow is expected to list every slider because Adjust is true for
            // it. The Offsets.Shield line is expected to end straight after Adjust=false, with no
            // sliders.
            o = Run("set Offsets.Bow Adjust true", "settings");
            Assert.Contains("[Offsets.Bow] Adjust=true, Right=0, Up=0, Forward=0, Tilt=0, Turn=0, Lean=0", o);
            Assert.Contains("[Offsets.Shield] Adjust=false" + System.Environment.NewLine, o);
            Assert.Contains("Enabled = false", File.ReadAllText(Host.Plugin.Config.ConfigFilePath));
        }
    }
}

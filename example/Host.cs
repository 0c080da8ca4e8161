/*
 * Builds a small scripted world around the GearManners plug-in and drives it from text commands.
 * The constructor adds the plug-in to an object and runs one frame. It then registers the
 * catalogue's items in ObjectDB and Localization, builds the inventory GUI, and spawns a player, a
 * companion with a BaseAI and a bare enemy Character. Run splits a line and hands it to Command,
 * which changes game state or fakes input and then runs frames so the plug-in can react. Show
 * prints hands, GearManners ZDO values, drawn models and tile badges. Every root object passes
 * through Keep so that Dispose can destroy it after Engine.Quit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace GearManners.Example
{
    /// <summary>
    /// Does the host's part around the plug-in, on the stand-ins in stubs/: loads it as the mod loader
    /// does, spawns a small world as the game does, and runs the engine's frames between commands.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// Seconds per engine frame. Wait steps by this amount, so Settle's 0.3 s comes to six
        /// frames.
        /// </summary>
        public const float FrameTime = 0.05f;

        // id, shown name, type, skill, model length: one of each kind, a helmet and a torch.
        private static readonly (string Id, string Name, ItemDrop.ItemData.ItemType Type, Skills.SkillType Skill, float Length)[] Catalogue =
        {
            ("Sword", "Iron sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords, 0.9f),
            ("Axe", "Bronze axe", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes, 0.6f),
            ("Pickaxe", "Antler pickaxe", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Pickaxes, 0.8f),
            ("Battleaxe", "Battleaxe", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Axes, 1.4f),
            ("Atgeir", "Atgeir", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Polearms, 1.9f),
            ("Bow", "Fine bow", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows, 1.2f),
            ("Shield", "Wood shield", ItemDrop.ItemData.ItemType.Shield, Skills.SkillType.None, 0.7f),
            ("Helmet", "Bronze helmet", ItemDrop.ItemData.ItemType.Helmet, Skills.SkillType.None, 0.3f),
            ("Torch", "Torch", ItemDrop.ItemData.ItemType.Torch, Skills.SkillType.None, 0.5f),
        };

        /// <summary>
        /// Set once in the constructor. Player and Companion are spawned the same way, but only the
        /// player is made the local player and only the companion gets a BaseAI.
        /// </summary>
        public readonly Plugin Plugin;
        public readonly Player Player;
        public readonly Humanoid Companion;
        public readonly Character Enemy;
        /// <summary>
        /// Target of "give chest" and the inventory shown by "container on". Creating the Host does
        /// not spawn it into the world.
        /// </summary>
        public readonly Inventory Chest = new Inventory(4, 2);
        /// <summary>
        /// Built before the characters exist. Its root starts inactive, and Hover refuses to work
        /// until InventoryGui.IsVisible is true.
        /// </summary>
        private readonly InventoryGui _gui;
        /// <summary>
        /// Holds every root object made through Keep, in creation order, so Dispose can destroy
        /// them. Children such as bones and item models are not listed and go with their root.
        /// </summary>
        private readonly List<GameObject> _spawned = new List<GameObject>();

        /// <summary>Loads the plug-in with its config file in configFolder, then spawns the world.</summary>
        public Host(string configFolder = null)
        {
            // Must happen before the plug-in component is added, because BaseUnityPlugin's
            // constructor builds the config file path from Paths.ConfigPath.
            if (configFolder != null) Paths.ConfigPath = configFolder;

            // The mod loader: one object with the plug-in on it, then the main menu's frame.
            Plugin = Keep(new GameObject("BepInEx_Manager")).AddComponent<Plugin>();
            // Runs one frame while no ObjectDB, GUI or character exists yet.
            Engine.Frame(FrameTime);

            var db = Keep(new GameObject("ObjectDB")).AddComponent<ObjectDB>();
            // A fresh Localization replaces any earlier instance, so words from a previous Host do
            // not carry over.
            Localization.instance = new Localization();
            foreach (var c in Catalogue)
            {
                // The word is added without the leading $ that MakeItem puts on m_name, so
                // "$item_sword" can localize to "Iron sword".
                Localization.instance.AddWord("item_" + c.Id.ToLowerInvariant(), c.Name);
                // The prefab's name is the catalogue id. ItemFromDb finds it by the id's stable
                // hash, and ItemIn matches items by that name.
                db.m_items.Add(MakeItem(c.Id, c.Type, c.Skill, c.Length));
            }

            _gui = MakeInventoryGui();
            Player = Spawn<Player>("Player", Vector3.zero);
            // Set before the first Settle so that code asking for the local player finds this one.
            // Dispose clears it again.
            Player.m_localPlayer = Player;
            Companion = Spawn<Humanoid>("Companion", new Vector3(3f, 0f, 0f));
            // Added after Spawn has activated the object. SetState reads this BaseAI for the
            // companion's "sleeping" state.
            Companion.gameObject.AddComponent<BaseAI>();

            // A plain Character with no equipment, 10 m away along z. "hit" can use it as attacker
            // or victim.
            var enemy = Keep(new GameObject("Enemy"));
            enemy.transform.position = new Vector3(0f, 0f, 10f);
            enemy.AddComponent<ZNetView>();
            Enemy = enemy.AddComponent<Character>();
            // Lets the plug-in run on the finished world before the first command arrives.
            Settle();
        }

        /// <summary>
        /// Registers a root object for Dispose and returns the same object so calls can chain.
        /// </summary>
        private GameObject Keep(GameObject go)
        {
            _spawned.Add(go);
            return go;
        }

        // An item prefab: inactive, with its ItemDrop and an "attach" model whose mesh runs along +y.
        private GameObject MakeItem(string id, ItemDrop.ItemData.ItemType type, Skills.SkillType skill, float length)
        {
            var prefab = Keep(new GameObject(id));
            // The prefab is never activated, so its components never start in the scene and it
            // acts only as a template.
            prefab.SetActive(false);
            var drop = prefab.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + id.ToLowerInvariant(), m_itemType = type, m_skillType = skill };
            // Points the item back at its own prefab. ItemIn, Hover and Show identify items by
            // this prefab's name.
            drop.m_itemData.m_dropPrefab = prefab;

            // The model child is named "attach". Its mesh bounds span from -0.1 to 0.9 times
            // length along y; for the 0.9 m sword that is -0.09 to 0.81.
            var model = new GameObject("attach");
            model.transform.SetParent(prefab.transform, false);
            // Only the mesh bounds are set, with no vertices; the width is 0.2 and the depth 0.05
            // times the length.
            model.AddComponent<MeshFilter>().sharedMesh = new Mesh
            {
                name = id,
                bounds = new Bounds(new Vector3(0f, length * 0.4f, 0f), new Vector3(length * 0.2f, length, length * 0.05f)),
            };
            model.AddComponent<MeshRenderer>();
            return prefab;
        }

        private InventoryGui MakeInventoryGui()
        {
            var go = Keep(new GameObject("InventoryGui"));
            var root = new GameObject("root");
            root.transform.SetParent(go.transform, false);
            // An inactive root keeps the GUI hidden until it is shown.
            root.SetActive(false);
            var gui = go.AddComponent<InventoryGui>();
            gui.m_root = root;
            gui.m_playerGrid = new GameObject("PlayerGrid", typeof(InventoryGrid)).GetComponent<InventoryGrid>();
            gui.m_playerGrid.transform.SetParent(root.transform, false);
            // The player grid and the container grid are siblings under the root, and the
            // container grid sits 400 units lower.
            gui.ContainerGrid = new GameObject("ContainerGrid", typeof(InventoryGrid)).GetComponent<InventoryGrid>();
            gui.ContainerGrid.transform.SetParent(root.transform, false);
            gui.ContainerGrid.transform.localPosition = new Vector3(0f, -400f, 0f);
            // ContainerOpen reads this object's activeSelf, so the container grid counts as closed
            // until something activates it.
            gui.ContainerGrid.gameObject.SetActive(false);
            return gui;
        }

        // A character with player equipment: like a prefab, inactive until its fields are set.
        private T Spawn<T>(string name, Vector3 at) where T : Humanoid
        {
            var go = Keep(new GameObject(name));
            // Unity delays Awake on an inactive object until it is activated, so the components
            // added below wake up only after every field and bone is set.
            go.SetActive(false);
            go.AddComponent<ZNetView>();
            var h = go.AddComponent<T>();
            var vis = go.AddComponent<VisEquipment>();
            vis.m_isPlayer = true;

            // Hips sit at y 1. The spine lies 0.3 above the hips and the head 0.5 above the spine,
            // which puts the head at a height of 1.8.
            var hips = Bone("Hips", go.transform, 0f, 1f, 0f);
            Bone("LeftUpLeg", hips, -0.1f, -0.05f, 0f);
            Bone("RightUpLeg", hips, 0.1f, -0.05f, 0f);
            var spine = Bone("Spine", hips, 0f, 0.3f, 0f);
            Bone("LeftShoulder", spine, -0.15f, 0.2f, 0f);
            Bone("RightShoulder", spine, 0.15f, 0.2f, 0f);
            var head = Bone("Head", spine, 0f, 0.5f, 0f);
            // The back and helmet attach points the equipment draws on, each with its own offset
            // and roll.
            vis.m_backTool = Bone("BackTool_attach", hips, 0.2f, 0f, 0f, -10f);
            vis.m_backMelee = Bone("BackOneHanded_attach", spine, 0.05f, 0.1f, -0.15f, 20f);
            vis.m_backTwohandedMelee = Bone("BackTwohanded_attach", spine, 0.1f, 0.15f, -0.16f, 30f);
            vis.m_backAtgeir = Bone("BackAtgeir_attach", spine, 0.08f, 0.1f, -0.17f, -25f);
            vis.m_backBow = Bone("BackBow_attach", spine, -0.05f, 0.15f, -0.18f, 15f);
            vis.m_backShield = Bone("BackShield_attach", spine, 0f, 0.1f, -0.2f);
            vis.m_helmet = Bone("Helmet_attach", head, 0f, 0.1f, 0f);

            // The body's skin: its bind poses hold each bone's rest pose, taken here before moving.
            var body = new GameObject("Body");
            // Body is a sibling of the hips, not a bone, so it is not in the bones array.
            body.transform.SetParent(go.transform, false);
            vis.m_bodyModel = body.AddComponent<SkinnedMeshRenderer>();
            // The bind poses below pair with this bone order: index 0 is the hips, 1 the spine, 2
            // the head.
            vis.m_bodyModel.bones = new[] { hips, spine, head };
            // Each bind pose is the inverse of a bone's world pose while the root is still at the
            // origin. The head's pose therefore translates by (0, -1.8, 0) even for the companion,
            // which is then moved to x 3.
            vis.m_bodyModel.sharedMesh = new Mesh
            {
                name = "Body",
                bindposes = vis.m_bodyModel.bones.Select(b => Matrix4x4.TRS(b.position, b.rotation, Vector3.one).inverse).ToArray(),
            };

            // The root moves only after the bind poses are taken, so they record the rest pose
            // rather than the spawn point.
            go.transform.position = at;
            // Activating the object wakes all components at once, with their fields already set.
            go.SetActive(true);
            return h;
        }

        /// <summary>A bone of a character's rig: a child at (x, y, z), rolled about its forward axis.</summary>
        public static Transform Bone(string bone, Transform parent, float x, float y, float z, float roll = 0f)
        {
            var t = new GameObject(bone).transform;
            t.SetParent(parent, false);
            t.localPosition = new Vector3(x, y, z);
            // The roll turns the bone about z, its forward axis; a roll of -10 tilts the tool slot
            // 10 degrees clockwise about it.
            t.localRotation = Quaternion.Euler(new Vector3(0f, 0f, roll));
            return t;
        }

        /// <summary>Runs the engine for the given time.</summary>
        public void Wait(float seconds)
        {
            // Runs whole frames until the time is covered, so a part frame counts as a whole one.
            // Wait(0.12) runs three frames. The 1e-4 margin keeps float drift from adding a
            // seventh frame to 0.3 s, and zero or negative time runs none.
            for (float t = 0f; t < seconds - 1e-4f; t += FrameTime) Engine.Frame(FrameTime);
        }

        // Enough frames for a change to be published, drawn and shown.
        private void Settle() => Wait(0.3f);

        /// <summary>Runs one command, then the frames after it; a bad command says what is wrong.</summary>
        public void Run(string line)
        {
            // A null separator list splits on any whitespace, and RemoveEmptyEntries drops runs of
            // spaces.
            string[] a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # are skipped without running any frames.
            if (a.Length == 0 || a[0].StartsWith("#")) return;
            try
            {
                // A missing argument shows up as IndexOutOfRangeException and a bad number as
                // FormatException. Both are printed, as are ArgumentException and
                // InvalidOperationException. Any other exception still propagates to the caller.
                Command(a);
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException || e is InvalidOperationException)
            {
                System.Console.WriteLine($"error: {e.Message}");
            }
        }

        private void Command(string[] a)
        {
            // Each command indexes the arguments it needs; "give player" with no item fails on the
            // missing third word.
            switch (a[0])
            {
                case "give": Holder(a[1]).AddItem(ItemFromDb(a[2])); break;
                // Equips the first item in that character's own inventory whose prefab name
                // matches the id.
                case "equip": Who(a[1]).EquipItem(ItemIn(Who(a[1]).GetInventory(), a[2])); break;
                case "state": SetState(Who(a[1]), a[2], OnOff(a[3])); break;
                case "move": Who(a[1]).transform.position = new Vector3(Number(a[2]), 0f, Number(a[3])); break;
                case "press": Press(a[1]); break;
                case "inventory": if (OnOff(a[1])) _gui.Show(null); else _gui.Hide(); break;
                // "companion" opens the companion's inventory as the container. Otherwise on/open
                // opens the chest and off/close passes null; any other word throws from OnOff.
                case "container": _gui.Show(a[1] == "companion" ? Companion.GetInventory() : OnOff(a[1]) ? Chest : null); break;
                case "hover": Hover(a[1]); break;
                // Deals a fixed 10 damage. The first name is the attacker and the second the
                // victim, and either may be "enemy".
                case "hit": Fighter(a[2]).Damage(new HitData { m_damage = 10f, m_attacker = Fighter(a[1]) }); break;
                // Calls the player's targeted RPC directly, with sender 0 and both flags true.
                case "target": Player.RPC_OnTargeted(0L, true, true); break;
                case "set": Set(a); break;
                case "settings": ShowSettings(); break;
                // wait and show return before Settle: wait runs its own frames and show must not
                // advance the world.
                case "wait": Wait(Number(a[1])); return;
                case "show": Show(); return;
                default: throw new ArgumentException($"unknown command '{a[0]}'; see README.md");
            }
            // Every other command is followed by 0.3 s of frames so its effect has been processed
            // before the next line.
            Settle();
        }

        /// <summary>
        /// Accepts only on/open and off/close; anything else throws an ArgumentException, which Run
        /// prints.
        /// </summary>
        private static bool OnOff(string s) => s == "on" || s == "open" ? true
            : s == "off" || s == "close" ? false : throw new ArgumentException($"'{s}' is not on/off");

        private static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private Humanoid Who(string who) => who == "player" ? Player
            : who == "companion" ? Companion : throw new ArgumentException($"'{who}' is not player or companion");

        private Character Fighter(string who) => who == "enemy" ? Enemy : Who(who);

        private Inventory Holder(string who) => who == "chest" ? Chest : Who(who).GetInventory();

        private static ItemDrop.ItemData ItemFromDb(string id)
        {
            // Finds the prefab by the stable hash of the id, the same key Show uses to recognise
            // item models.
            var prefab = ObjectDB.instance.GetItemPrefab(id.GetStableHashCode());
            // Throws on an unknown id, and the message lists every catalogue id.
            if (prefab == null) throw new ArgumentException($"no item '{id}'; items: {string.Join(", ", Catalogue.Select(c => c.Id))}");
            return prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        }

        private static ItemDrop.ItemData ItemIn(Inventory inv, string id) =>
            inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == id) ?? throw new ArgumentException($"no {id} there");

        private void SetState(Humanoid h, string state, bool on)
        {
            var p = h as Player;
            // Null for the player, which never gets a BaseAI. It is read only in the companion
            // branch of "sleeping".
            var ai = h.GetComponent<BaseAI>();
            switch (state)
            {
                case "sitting": h.m_sitting = on; break;
                case "chair": h.m_attached = on; break;
                // Steering and riding set both the doodad controller and m_attached; "chair" sets
                // only m_attached.
                case "ship": Need(p).m_doodadController = on ? new ShipControlls() : null; h.m_attached = on; break;
                case "saddle": Need(p).m_doodadController = on ? new Sadle() : null; h.m_attached = on; break;
                // The player keeps bed state in a field. The companion's is written to its ZDO
                // under s_inBed instead.
                case "bed": if (p != null) p.m_inBed = on; else h.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_inBed, on); break;
                case "sleeping": if (p != null) p.m_sleeping = on; else ai.m_sleeping = on; break;
                // Each "on" creates a new workbench object kept for Dispose. "off" only clears the
                // reference, and the object stays until Dispose.
                case "crafting": Need(p).m_currentStation = on ? Keep(new GameObject("Workbench")).AddComponent<CraftingStation>() : null; break;
                case "shelter": Need(p).m_inShelter = on; break;
                case "emote": Need(p).m_inEmote = on; break;
                case "swimming": h.m_swimming = on; break;
                case "interior": h.m_inInterior = on; break;
                case "attacking": h.m_inAttack = on; break;
                case "blocking": h.m_blocking = on; break;
                case "dead": h.m_dead = on; break;
                default: throw new ArgumentException($"unknown state '{state}'");
            }
        }

        private static Player Need(Player p) => p ?? throw new ArgumentException("only the player has that state");

        private void Press(string what)
        {
            switch (what)
            {
                // Reads the key from the plug-in's config at press time, so a key changed with
                // "set" is the one pressed.
                case "mark": Input.Press(Key("MarkKey")); break;
                case "slot": Input.Press(Key("SlotKey")); break;
                // Pressed through ZInput by button name rather than as a key code.
                case "hide": ZInput.Press("Hide"); break;
                default: throw new ArgumentException("press mark, slot or hide");
            }
        }

        private KeyCode Key(string setting) =>
            ((ConfigEntry<KeyboardShortcut>)Plugin.Config.First(kv => kv.Key.Key == setting).Value).Value.MainKey;

        // Puts the mouse over the tile of the item, in the player's grid or the open container's.
        private void Hover(string id)
        {
            // Tiles exist only under the visible inventory, so hovering needs "inventory on"
            // first.
            if (!InventoryGui.IsVisible()) throw new InvalidOperationException("open the inventory first");
            // The container grid is tried first when it is open; otherwise the player grid is
            // used, where a missing item throws from ItemIn.
            bool inContainer = ContainerOpen && _gui.ContainerGrid.GetInventory().GetAllItems().Any(i => i.m_dropPrefab.name == id);
            InventoryGrid grid = inContainer ? _gui.ContainerGrid : _gui.m_playerGrid;
            // Moves the fake mouse to the tile's position; the index is y times the grid width
            // plus x, so (2, 1) in a width-8 grid is child 10.
            Input.mousePosition = Tile(grid, ItemIn(grid.GetInventory(), id)).position;
        }

        // The grid's tiles are its children, row by row.
        private static Transform Tile(InventoryGrid grid, ItemDrop.ItemData item) =>
            grid.transform.GetChild(item.m_gridPos.y * grid.GetInventory().GetWidth() + item.m_gridPos.x);

        private bool ContainerOpen => _gui.ContainerGrid.gameObject.activeSelf;

        // ---- Settings window --------------------------------------------------

        private void Set(string[] a)
        {
            // With four words the second is the section and the third the key. With three words
            // the key alone is matched across all sections. The value is always the last word.
            var found = Plugin.Config.Select(kv => kv.Value)
                .Where(e => e.Definition.Key == (a.Length > 3 ? a[2] : a[1]) && (a.Length <= 3 || e.Definition.Section == a[1]))
                .ToList();
            // Needs exactly one match; Adjust, for example, exists in every Offsets section, so it
            // needs a section.
            if (found.Count != 1)
                throw new ArgumentException(found.Count == 0 ? "no such setting" : "several settings have that name: give the section too");
            found[0].SetSerializedValue(a[a.Length - 1]);
            // Prints the stored value after clamping, so setting HelmetCalmSeconds to 500 prints
            // 300.
            System.Console.WriteLine($"{found[0].Definition.Section}.{found[0].Definition.Key} = {found[0].GetSerializedValue()}");
        }

        // The settings window lists what ConfigurationManagerAttributes.Browsable doesn't hide.
        private void ShowSettings()
        {
            // Sections keep the order in which their first listed entry was bound.
            foreach (var section in Plugin.Config.Select(kv => kv.Value).Where(Browsable).GroupBy(e => e.Definition.Section))
                System.Console.WriteLine($"[{section.Key}] " + string.Join(", ", section.Select(e => $"{e.Definition.Key}={e.GetSerializedValue()}")));
        }

        private static bool Browsable(ConfigEntryBase e)
        {
            // Matches the tag by type name through reflection, so the plug-in's own
            // ConfigurationManagerAttributes class is recognised.
            object attrs = e.Description.Tags.FirstOrDefault(t => t.GetType().Name == "ConfigurationManagerAttributes");
            // Only an explicit false hides a setting. A missing tag or a null Browsable counts as
            // listed.
            return attrs == null || attrs.GetType().GetField("Browsable").GetValue(attrs) as bool? != false;
        }

        // ---- show -------------------------------------------------------------

        private static string Name(ItemDrop.ItemData item) =>
            item == null ? "-" : Localization.instance.Localize(item.m_shared.m_name);

        /// <summary>
        /// Prints "-" for an empty slot or an object that no longer exists.
        /// </summary>
        private static string Name(GameObject go) => go == null ? "-" : go.name;

        public void Show()
        {
            foreach (Humanoid h in new[] { Player, Companion })
            {
                var vis = h.GetComponent<VisEquipment>();
                var zdo = h.GetComponent<ZNetView>().GetZDO();
                System.Console.WriteLine($"== {h.name} at {h.transform.position}");
                System.Console.WriteLine($"hands: right {Name(h.m_rightItem)}, left {Name(h.m_leftItem)}; hidden: right {Name(h.m_hiddenRightItem)}, left {Name(h.m_hiddenLeftItem)}");
                // Reads the three ZDO values stored under GearManners keys on each character's
                // network view.
                System.Console.WriteLine($"zdo: Items \"{zdo.GetString("GearManners.Items")}\", Hide {zdo.GetBool("GearManners.Hide")}, HelmetOff {zdo.GetBool("GearManners.HelmetOff")}");
                // These instances are printed on their own line below, so the "drawn" loop skips
                // them.
                var back = new[] { vis.m_leftBackItemInstance, vis.m_rightBackItemInstance, vis.m_helmetItemInstance };
                // Includes inactive children. Only objects whose name hashes to a catalogue item
                // count as models, which leaves out bones and the body.
                foreach (Transform t in h.GetComponentsInChildren<Transform>(true))
                    if (ObjectDB.instance.GetItemPrefab(t.name.GetStableHashCode()) != null && !back.Contains(t.gameObject))
                        System.Console.WriteLine($"drawn: {t.name} on {t.parent.name} at {t.localPosition} turned {t.localRotation}, {(t.gameObject.activeSelf ? "shown" : "hidden")}");
                System.Console.WriteLine($"back model: left {Name(vis.m_leftBackItemInstance)}, right {Name(vis.m_rightBackItemInstance)}; " +
                                         $"helmet: {Name(h.m_helmetItem)}, model {(vis.m_helmetItemInstance != null ? "on" : "off")}");
                System.Console.WriteLine("inventory: " + string.Join(", ", h.GetInventory().GetAllItems().Select(Describe)));
            }
            System.Console.WriteLine("chest: " + string.Join(", ", Chest.GetAllItems().Select(Describe)));
            // Badges exist only on visible tiles, so they are printed only while the inventory is
            // shown; the container grid also needs to be open.
            if (!InventoryGui.IsVisible()) return;
            Badges("player grid", _gui.m_playerGrid);
            if (ContainerOpen) Badges("container grid", _gui.ContainerGrid);
        }

        private static string Describe(ItemDrop.ItemData item) =>
            item.m_customData.TryGetValue("GearManners.Slot", out string slot) ? $"{Name(item)} [worn: {slot}]" : Name(item);

        private static void Badges(string label, InventoryGrid grid)
        {
            var shown = grid.GetInventory().GetAllItems().Select(item =>
            {
                // A badge counts only if its GearMannersBadge child exists, is active and has a
                // TMP_Text; anything else is left out.
                var badge = Tile(grid, item).Find("GearMannersBadge");
                var text = badge != null && badge.gameObject.activeSelf ? badge.GetComponent<TMPro.TMP_Text>() : null;
                return text == null ? null : $"{Name(item)} {text.text}";
            }).Where(s => s != null);
            // DefaultIfEmpty makes an empty list print "none".
            System.Console.WriteLine($"badges on the {label}: {string.Join(", ", shown.DefaultIfEmpty("none"))}");
        }

        /// <summary>Quits as the engine does, then unloads the world and the plug-in.</summary>
        public void Dispose()
        {
            // Quits before destroying anything, so the plug-in still sees the world as it shuts
            // down.
            Engine.Quit();
            foreach (GameObject go in _spawned) UnityEngine.Object.Destroy(go);
            // Clears the static local player so a later Host does not find this destroyed one.
            Player.m_localPlayer = null;
        }
    }
}

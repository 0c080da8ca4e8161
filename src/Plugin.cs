/*
 * Entry point for the BepInEx plugin. Awake binds settings (saved on every change), runs the
 * helper Init calls, loads sounds from the plugin's folder and applies every Harmony patch in the
 * assembly. Update runs the marking, publishing and auto-holster ticks each frame, each wrapped so
 * its exception is logged once and doesn't stop the others. Piece holds per-item placement data.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.IO;
using UnityEngine;

namespace GearManners
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "gearmanners.valheim";
        public const string Name = "GearManners";
        public const string Version = "0.9.0";

        internal static Plugin Instance;
        internal static ManualLogSource Log;

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Every config change is written to disk immediately.
            Config.SaveOnConfigSet = true;
            Settings.Bind(Config);

            Game.Init();
            AutoHolster.Init();
            Sounds.Load(Path.GetDirectoryName(Info.Location));

            _harmony = new Harmony(Guid);
            _harmony.PatchAll(typeof(Plugin).Assembly);

            Log.LogInfo($"{Name} {Version} loaded.");
        }

        // One throwing pass mustn't take the rest down with it.
        private readonly bool[] _errorLogged = new bool[4];

        /// <summary>
        /// Marking runs before LocalHolster, so a mark's MarkDirty publishes in the same frame: the
        /// zeroed timer goes negative once the frame time is subtracted.
        /// </summary>
        private void Update()
        {
            Safe(Marking.Tick, 0);
            Safe(LocalHolster.Tick, 1);
            Safe(AutoHolster.Tick, 2);
        }

        private void OnApplicationQuit()
        {
            try { Config.Save(); } catch { }
        }

        /// <summary>
        /// Each id logs only its first failure; later throws from that pass are silently swallowed.
        /// </summary>
        private void Safe(Action a, int id)
        {
            try { a(); }
            catch (Exception e)
            {
                if (_errorLogged[id]) return;
                _errorLogged[id] = true;

                Log.LogError($"{a.Method.Name}: {e}");
            }
        }

        /// <summary>
        /// UnpatchAll with the Guid removes only this plugin's patches.
        /// </summary>
        private void OnDestroy() => _harmony?.UnpatchAll(Guid);
    }

    /// <summary>Live item, its local clone, and the post it returns to.</summary>
    internal sealed class Piece
    {
        public GameObject Go;
        public int Hash;
        public Slot Slot;
        public Kind Kind;
        public PoseGroup Group;
        public string Prefab;
        public Mount Mount;
        public Vector3 BasePos;
        public Quaternion BaseRot;
    }
}

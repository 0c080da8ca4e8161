/*
 * Draws the items listed in a character's network data as models attached to its body, and keeps
 * them in step with settings and that data. Each instance registers itself by VisEquipment so
 * other code can find it or walk over all of them. Every frame it follows hand items for the sound
 * cues. On a throttled timer it rebuilds the attached models when the data or layout changes, or
 * when one of them was destroyed. It also applies offset changes and the helmet and hide flags.
 * Before a rebuild it takes a snapshot of the rendered hashes, and comparing it with the set
 * afterwards gives the holster and draw sounds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GearManners
{
    public class HolsterVisual : MonoBehaviour
    {
        private VisEquipment _vis;
        private ZNetView _nview;
        /// <summary>
        /// -1 marks "never built".
        /// </summary>
        private int _layoutRev = -1;
        private int _offsetRev = -1;
        private readonly List<Piece> _pieces = new List<Piece>();
        private readonly List<Entry> _entries = new List<Entry>();
        /// <summary>
        /// Hashes currently attached, used by Renders and diffed around each rebuild to detect
        /// items moving on or off the body.
        /// </summary>
        private readonly HashSet<int> _rendered = new HashSet<int>();
        private readonly Dictionary<Slot, Mount> _mounts = new Dictionary<Slot, Mount>();
        private float _timer;
        private string _data;
        private bool _hidden;
        private bool _initialized;

        internal static HolsterVisual For(VisEquipment vis)
        {
            HolsterVisual h;
            return vis != null && _byVis.TryGetValue(vis, out h) ? h : null;
        }

        /// <summary>
        /// Shared registry filled in Awake and emptied in OnDestroy, so All only yields live
        /// components.
        /// </summary>
        private static readonly Dictionary<VisEquipment, HolsterVisual> _byVis =
            new Dictionary<VisEquipment, HolsterVisual>();

        internal static IEnumerable<HolsterVisual> All
        {
            get { return _byVis.Values; }
        }

        internal Humanoid Humanoid { get; private set; }
        internal ZNetView NView { get { return _nview; } }

        /// <summary>
        /// Hash 0 stands for "no item" and is never reported as rendered.
        /// </summary>
        internal bool Renders(int hash)
        {
            return hash != 0 && _rendered.Contains(hash);
        }

        internal bool HelmetHidden { get; private set; }

        /// <summary>
        /// _recentlyInHand maps a hash to when it was last seen in a hand; _pendingDraw holds
        /// hashes that left the body, each with an expiry time.
        /// </summary>
        private readonly Dictionary<int, float> _recentlyInHand = new Dictionary<int, float>();
        private readonly List<KeyValuePair<int, float>> _pendingDraw = new List<KeyValuePair<int, float>>();
        private const float SoundWindow = 1.5f;

        private void Awake()
        {
            _vis = GetComponent<VisEquipment>();
            _nview = GetComponent<ZNetView>();
            Humanoid = GetComponent<Humanoid>();
            if (_vis != null) _byVis[_vis] = this;
        }

        private void OnDestroy()
        {
            if (_vis != null) _byVis.Remove(_vis);
            Clear();
        }

        private static bool _errorLogged;

        private void Update()
        {
            // A bad tick must never stop the next one running: Update is our only driver.
            try { Tick(); }
            catch (Exception ex)
            {
                // The flag is static, so only the first error across all instances is logged.
                if (_errorLogged) return;
                _errorLogged = true;
                Plugin.Log.LogError("HolsterVisual: " + ex);
            }
        }

        private void Tick()
        {
            // Without equipment, a valid network view or ObjectDB the models are removed; clearing
            // _data forces a rebuild once things are valid again.
            if (_vis == null || _nview == null || !_nview.IsValid() || ObjectDB.instance == null)
            {
                if (_pieces.Count > 0)
                {
                    Clear();
                    _data = null;
                }
                return;
            }

            ZDO zdo = _nview.GetZDO();
            TrackHands(zdo);

            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            // The owner polls every 0.05 s and other clients every 0.2 s.
            _timer = _nview.IsOwner() ? 0.05f : 0.2f;

            bool enabled = Settings.Enabled.Value;
            string data = enabled ? zdo.GetString(LocalHolster.ItemsKey, "") : "";

            bool stale = false;
            foreach (Piece p in _pieces)
                if (p.Go == null) { stale = true; break; }

            // A full rebuild already applies offsets, so offsets alone are reapplied only when
            // nothing else changed.
            if (data != _data || _layoutRev != Settings.LayoutRevision || stale)
                Rebuild(data);
            else if (_offsetRev != Settings.OffsetRevision)
            {
                _offsetRev = Settings.OffsetRevision;
                foreach (Piece p in _pieces)
                    Pose.ApplyOffsets(p, transform);
            }

            // RefreshHelmet is only called on a change of the flag.
            bool helmetHidden = enabled && zdo.GetBool(LocalHolster.HelmetKey, false);
            if (helmetHidden != HelmetHidden)
            {
                HelmetHidden = helmetHidden;
                Game.RefreshHelmet(_vis);
            }

            // Models are hidden by deactivating them rather than destroying them, and Rebuild
            // honours _hidden for new ones.
            bool wantHidden = enabled && zdo.GetBool(LocalHolster.HideKey, false);
            if (wantHidden != _hidden)
            {
                _hidden = wantHidden;
                foreach (Piece p in _pieces)
                    if (p.Go != null) p.Go.SetActive(!wantHidden);
            }
        }

        // Remembers when each item was last seen in a hand and plays the draw sound when a
        // recently holstered item shows up in a hand again.
        private void TrackHands(ZDO zdo)
        {
            float now = Time.time;
            int right = zdo.GetInt(ZDOVars.s_rightItem, 0);
            int left = zdo.GetInt(ZDOVars.s_leftItem, 0);
            if (right != 0) _recentlyInHand[right] = now;
            if (left != 0) _recentlyInHand[left] = now;

            // Walked backwards so RemoveAt does not skip entries.
            for (int i = _pendingDraw.Count - 1; i >= 0; i--)
            {
                KeyValuePair<int, float> p = _pendingDraw[i];
                if (p.Key == right || p.Key == left)
                {
                    // One draw sound covers every pending item, so the queue is emptied after a
                    // match.
                    _pendingDraw.Clear();
                    Sounds.Play(transform.position, true);
                    return;
                }
                if (now > p.Value) _pendingDraw.RemoveAt(i);
            }
        }

        // Plays the holster sound when an item just held appears on the body, and queues a
        // draw for items that left the body.
        private void QueueSounds(List<int> before)
        {
            if (!Settings.SoundsEnabled.Value)
                return;

            float now = Time.time;
            // Copied so the snapshot stays fixed.
            var after = new List<int>(_rendered);
            foreach (int hash in after)
            {
                float t;
                // Example: a sword seen in hand at t=20.0 and attached at t=20.4 is within 1.5 s,
                // so one holster sound plays.
                if (!before.Contains(hash) && _recentlyInHand.TryGetValue(hash, out t) && now - t < SoundWindow)
                {
                    Sounds.Play(transform.position, false);
                    break;
                }
            }

            // Each item that left the body waits up to 1.5 s for TrackHands to see it in a hand.
            foreach (int hash in before)
                if (!after.Contains(hash))
                    _pendingDraw.Add(new KeyValuePair<int, float>(hash, now + SoundWindow));
        }

        private void Rebuild(string data)
        {
            // Taken before Clear empties _rendered.
            var before = new List<int>(_rendered);

            _data = data;
            _layoutRev = Settings.LayoutRevision;
            _offsetRev = Settings.OffsetRevision;

            Clear();

            LocalHolster.Parse(data, _entries);

            foreach (Entry entry in _entries)
            {
                SharedDataInfo info = Game.Info(entry.Hash);
                Kind kind = Slots.KindOf(info.Shared);
                // Entries whose item is unknown or unclassified, whose slot has no mount, or whose
                // attach fails are skipped without drawing anything.
                if (kind == Kind.None) continue;

                Mount mount = GetMount(entry.Slot);
                if (mount == null) continue;

                GameObject go = Game.AttachItem(_vis, entry.Hash, entry.Variant, entry.Quality, mount.Joint);
                if (go == null) continue;

                var p = new Piece { Go = go, Hash = entry.Hash, Slot = entry.Slot, Kind = kind, Prefab = info.PrefabName, Group = Slots.GroupFor(entry.Slot, kind), Mount = mount };
                Pose.SetBase(p, transform);
                Pose.ApplyOffsets(p, transform);
                if (_hidden) go.SetActive(false);
                _pieces.Add(p);
                _rendered.Add(entry.Hash);
            }

            // Once the models are rebuilt, the back-item hashes are reset so VisEquipment
            // re-checks its own back items.
            Game.RefreshVanillaBack(_vis);
            // The first build only sets the baseline, so loading in plays no sounds.
            if (_initialized) QueueSounds(before);
            _initialized = true;
        }

        private Mount GetMount(Slot slot)
        {
            Mount cached;
            // A missing entry, a null mount or a destroyed joint triggers a fresh Rig lookup,
            // whose result, even null, replaces the cache.
            if (_mounts.TryGetValue(slot, out cached) && cached != null && cached.Joint != null)
                return cached;

            cached = Rig.Resolve(_vis, slot);
            _mounts[slot] = cached;
            return cached;
        }

        /// <summary>
        /// Destroys the attached models and forgets what was rendered; mounts and sound history are
        /// kept.
        /// </summary>
        private void Clear()
        {
            foreach (Piece p in _pieces)
                if (p.Go != null) UnityEngine.Object.Destroy(p.Go);
            _pieces.Clear();
            _rendered.Clear();
        }
    }
}

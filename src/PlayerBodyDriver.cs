/*
 * Adjusts one player's body proportions and puts them back. Bind finds the visual root and the
 * armature bones named in BodyCompose.Bones. Apply first undoes its own earlier writes, then
 * scales the visual root and those bones, moves the shoulders apart and lifts the hips to keep the
 * feet level. Each bone keeps the value it had before a write and the value written, so an undo
 * only touches values still as this class left them. The eye and shape fields hold per-player
 * state that this class does not read.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Cylavia.MeadMakeover
{
    /// <summary>
    /// Body proportion driver for one player: applies the planned bone scales and offsets to the
    /// skeleton and undoes them again. Also holds the per-player eye and shape state in use.
    /// </summary>
    internal sealed class PlayerBodyDriver
    {
        /// <summary>
        /// Base* is the value before the last write, Last* is the value written, and Has* says a
        /// write is still outstanding.
        /// </summary>
        private sealed class Tracked
        {
            public Transform T;
            public Vector3 BaseScale;
            public Vector3 LastScale;
            public bool HasScale;
            public Vector3 BasePos;
            public Vector3 LastPos;
            public bool HasPos;
        }

        private readonly Dictionary<string, Tracked> _bones = new Dictionary<string, Tracked>();
        private Transform _visual;
        private Vector3 _visualBase;
        private bool _bound;
        private bool _applied;

        public readonly Player Player;
        public float HipsLiftMeters { get; private set; }
        public int BonesFound { get { return _bones.Count; } }
        public bool Applied { get { return _applied; } }

        internal Texture2D EyeTexInUse;
        internal string EyeKeyInUse;
        internal float NextEyeCheck;
        internal int EyeModel = -1;
        internal VisEquipment.PlayerModel[] OrigModels;
        internal Mesh ShapeMeshInUse;
        internal string ShapeKeyInUse;
        internal int ShapeModel = -1;

        public PlayerBodyDriver(Player p)
        {
            Player = p;
        }

        /// <summary>Finds the measured bone set once per visual instance.</summary>
        public bool Bind()
        {
            // A destroyed visual compares equal to null in Unity, so a new visual instance forces
            // a full rescan.
            if (_bound && _visual != null)
            {
                return true;
            }
            _bones.Clear();
            _applied = false;
            _bound = false;
            GameObject v = Player != null ? Player.GetVisual() : null;
            if (v == null)
            {
                return false;
            }
            _visual = v.transform;
            // Restore resets the root to this captured scale, not to a scale read later.
            _visualBase = _visual.localScale;
            Transform arm = _visual.Find("Armature");
            HashSet<string> want = new HashSet<string>(BodyCompose.Bones);
            if (arm != null)
            {
                Queue<Transform> q = new Queue<Transform>();
                q.Enqueue(arm);
                while (q.Count > 0)
                {
                    Transform t = q.Dequeue();
                    // The walk is breadth-first, so a name found at several depths binds to the
                    // shallowest transform.
                    if (want.Contains(t.name) && !_bones.ContainsKey(t.name))
                    {
                        _bones[t.name] = new Tracked { T = t };
                    }
                    for (int i = 0; i < t.childCount; i++)
                    {
                        q.Enqueue(t.GetChild(i));
                    }
                }
            }
            // Binding needs every wanted name. With a partial set, every later call clears,
            // rescans and logs the warning again, and Apply does nothing.
            _bound = _bones.Count == want.Count;
            if (!_bound)
            {
                MeadMakeoverPlugin.Log.LogWarning("Mead Makeover: only "
                    + _bones.Count + "/" + want.Count + " bones found for '" + SafeName()
                    + "'; body proportions disabled for this player");
            }
            return _bound;
        }

        private string SafeName()
        {
            try
            {
                return Player.GetPlayerName();
            }
            catch { }
            return "?";
        }

        /// <summary>Applies (or re-applies) the planned proportions; values stay idempotent:
        /// the previous changes are undone first.</summary>
        public void Apply(BodyPlan plan, BodyOptions opt)
        {
            // A null plan means no proportions, so any earlier changes are undone.
            if (plan == null)
            {
                Restore();
                return;
            }
            if (!Bind())
            {
                return;
            }
            // Undoing before the new bases are read keeps repeated calls from compounding: a
            // factor of 1.1 applied twice leaves 1.1 times the base, not 1.21.
            UndoStale();
            _visual.localScale = _visualBase * plan.VisualScaleFactor;

            Tracked lf, rf;
            _bones.TryGetValue("LeftFoot", out lf);
            _bones.TryGetValue("RightFoot", out rf);
            // This is read after the root scale is set, so the hips lift below makes up only for
            // the bone changes. It is 0 when either foot is missing, but it is only used when both
            // exist.
            float footBefore = lf != null && rf != null
                ? (lf.T.position.y + rf.T.position.y) * 0.5f : 0f;

            foreach (KeyValuePair<string, Vec3f> kv in plan.BoneScale)
            {
                Tracked tr;
                if (!_bones.TryGetValue(kv.Key, out tr))
                {
                    continue;
                }
                Vector3 f = new Vector3(kv.Value.X, kv.Value.Y, kv.Value.Z);
                // The base comes from the current scale, so a value the game wrote since the last
                // apply becomes the new starting point.
                tr.BaseScale = tr.T.localScale;
                tr.T.localScale = Vector3.Scale(tr.BaseScale, f);
                tr.LastScale = tr.T.localScale;
                tr.HasScale = true;
            }

            // The left shoulder moves along minus right and the right along plus right, so a
            // positive offset widens the shoulders and a negative one narrows them.
            Vector3 right = _visual.right;
            Tracked sl, sr;
            if (_bones.TryGetValue("LeftShoulder", out sl))
            {
                Offset(sl, -right * plan.ShoulderOffsetMeters);
            }
            if (_bones.TryGetValue("RightShoulder", out sr))
            {
                Offset(sr, right * plan.ShoulderOffsetMeters);
            }

            HipsLiftMeters = 0f;
            Tracked hips;
            _bones.TryGetValue("Hips", out hips);
            if (opt.KeepFeetPlanted && hips != null && lf != null && rf != null)
            {
                float footAfter = (lf.T.position.y + rf.T.position.y) * 0.5f;
                // For example, feet averaging 0.10 before and 0.04 after give a lift of 0.06
                // upward on the hips. Shifts of 0.0001 or less are skipped.
                HipsLiftMeters = footBefore - footAfter;
                if (Mathf.Abs(HipsLiftMeters) > 0.0001f)
                {
                    Offset(hips, Vector3.up * HipsLiftMeters);
                }
            }
            _applied = true;
        }

        public void Restore()
        {
            // Only a completed Apply sets the flag, so this does nothing otherwise.
            if (!_applied)
            {
                return;
            }
            try
            {
                if (_visual != null)
                {
                    _visual.localScale = _visualBase;
                }
                UndoStale();
            }
            catch { }
            // The flag is cleared even if the undo threw, so the next Restore does not retry it.
            _applied = false;
            HipsLiftMeters = 0f;
        }

        private static void Offset(Tracked k, Vector3 worldOffset)
        {
            k.BasePos = k.T.localPosition;
            Transform parent = k.T.parent;
            // The world-space offset is converted into the parent's local space, so the move does
            // not depend on the parent's rotation or scale.
            Vector3 local = parent != null ? parent.InverseTransformVector(worldOffset) : worldOffset;
            k.T.localPosition = k.BasePos + local;
            k.LastPos = k.T.localPosition;
            k.HasPos = true;
        }

        /// <summary>Undo only what is verified untouched. A value the game overwrote is left
        /// alone and becomes the new base on the next apply.</summary>
        private static bool Approx(Vector3 a, Vector3 b)
        {
            // A squared distance under 1e-12 means the values differ by less than about 1e-6 in
            // length.
            return (a - b).sqrMagnitude < 1e-12f;
        }

        private void UndoStale()
        {
            foreach (Tracked k in _bones.Values)
            {
                // Bones destroyed since binding are skipped.
                if (k.T == null)
                {
                    continue;
                }
                if (k.HasScale && Approx(k.T.localScale, k.LastScale))
                {
                    k.T.localScale = k.BaseScale;
                }
                if (k.HasPos && Approx(k.T.localPosition, k.LastPos))
                {
                    k.T.localPosition = k.BasePos;
                }
                // The flags are cleared even when a value was left alone, so a value the game
                // overwrote is never reverted later.
                k.HasScale = false;
                k.HasPos = false;
            }
        }
    }
}

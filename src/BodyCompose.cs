using System.Collections.Generic;

namespace Cylavia.MeadMakeover
{
    /// <summary>float3 mirroring Unity's Vector3 for the pure compose layer.</summary>
    public struct Vec3f
    {
        public float X, Y, Z;
        public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static Vec3f One { get { return new Vec3f(1f, 1f, 1f); } }
        public static Vec3f operator *(Vec3f a, Vec3f b) { return new Vec3f(a.X * b.X, a.Y * b.Y, a.Z * b.Z); }
    }

    public sealed class BodyOptions
    {
        /// <summary>Apply the foot compensation (off = uncompensated, for diagnostics).</summary>
        public bool CompensateRotated = true;
        /// <summary>Keep the feet planted on the ground.</summary>
        public bool KeepFeetPlanted = true;
    }

    /// <summary>
    /// Output of composing a runtime body: the per-bone local scale multipliers applied
    /// to the captured scales, the shoulder offset in metres and the visual root factor.
    /// No UnityEngine dependency; the caller maps Vec3f to Vector3 at the engine boundary.
    /// </summary>
    public sealed class BodyPlan
    {
        public readonly Dictionary<string, Vec3f> BoneScale = new Dictionary<string, Vec3f>();
        public float ShoulderOffsetMeters;
        public float VisualScaleFactor = 1f;
    }

    /// <summary>
    /// Pure composition of slider values into bone scales. Each widened bone is
    /// compensated by its child so the effect stays local; shoulder width is a
    /// sideways offset only, with no bone scale.
    /// </summary>
    public static class BodyCompose
    {
        /// <summary>Shoulder offset in metres at a full (100%) slider fraction, before root scale.</summary>
        public const float ShoulderHalfSpanMeters = 0.217f;

        /// <summary>
        /// Compute a plan from normalized values. The caller multiplies the captured
        /// local scale of each bone by BoneScale. Shoulder bones keep scale (1,1,1).
        /// </summary>
        public static BodyPlan Compute(BodyValues v, BodyOptions o)
        {
            // Each factor is 1 plus the slider fraction; for example a fraction of 0.2 gives 1.2.
            float F(BodySlot s) { return 1f + v.Fraction(s); }
            if (o == null) o = new BodyOptions();

            var p = new BodyPlan();
            // Height is a root scale only, with no bone scale of its own.
            p.VisualScaleFactor = F(BodySlot.Height);

            float cw = F(BodySlot.ChestWidth), cd = F(BodySlot.ChestDepth);
            float ww = F(BodySlot.WaistWidth), wd = F(BodySlot.WaistDepth);
            float hw = F(BodySlot.HipsWidth), hd = F(BodySlot.HipsDepth);
            float ty = F(BodySlot.ThighThickness), ua = F(BodySlot.UpperArm);
            float ca = F(BodySlot.CalfThickness), ll = F(BodySlot.LegLength);

            p.BoneScale["Hips"] = new Vec3f(hw, 1f, hd);
            // Each child divides out its parent's factor, so the widening stays on one bone; Hips
            // x Spine x Spine1 x Spine2 in X is hw x ww/hw x cw/ww x 1/cw = 1.
            p.BoneScale["Spine"] = new Vec3f(ww / hw, 1f, wd / hd);
            p.BoneScale["Spine1"] = new Vec3f(cw / ww, 1f, cd / wd);
            p.BoneScale["Spine2"] = new Vec3f(1f / cw, 1f, 1f / cd);
            p.BoneScale["Neck"] = Vec3f.One;
            // Shoulders are moved sideways only; their scale stays unchanged.
            p.BoneScale["LeftShoulder"] = Vec3f.One;
            p.BoneScale["RightShoulder"] = Vec3f.One;

            // The thigh scale cancels the hips width and depth; leg length goes on the thigh's Y
            // axis.
            var upLeg = new Vec3f(ty / hw, ll, ty / hd);
            var leg = new Vec3f(ca / ty, 1f, ca / ty);
            // The foot undoes calf and leg length; with compensation off it keeps scale 1 for
            // diagnostics.
            var foot = o.CompensateRotated ? new Vec3f(1f / ca, 1f / ll, 1f / ca) : Vec3f.One;
            foreach (var side in new[] { "Left", "Right" })
            {
                p.BoneScale[side + "UpLeg"] = upLeg;
                p.BoneScale[side + "Leg"] = leg;
                p.BoneScale[side + "Foot"] = foot;
                p.BoneScale[side + "Arm"] = new Vec3f(ua, ua, ua);
                // The forearm undoes the upper-arm scale, so the net scale from the forearm down
                // is 1.
                p.BoneScale[side + "ForeArm"] = new Vec3f(1f / ua, 1f / ua, 1f / ua);
            }

            // The offset grows with height; for example fraction 0.2 at height factor 1.1 gives
            // 0.2 x 0.217 x 1.1, about 0.048 m.
            p.ShoulderOffsetMeters = v.Fraction(BodySlot.ShoulderWidth) * ShoulderHalfSpanMeters * p.VisualScaleFactor;
            return p;
        }

        /// <summary>
        /// Compose a delta-local scale along a root-to-bone path (used by the
        /// diagnostics to compute expected world scale).
        /// </summary>
        public static Vec3f NetScale(BodyPlan p, string bone)
        {
            var net = Vec3f.One;
            var cur = bone;
            // The walk ends at Hips, which has no parent entry; a bone missing from BoneScale adds
            // a factor of 1.
            while (cur != null)
            {
                Vec3f s;
                if (p.BoneScale.TryGetValue(cur, out s)) net = net * s;
                cur = Parent.TryGetValue(cur, out var par) ? par : null;
            }
            return net;
        }

        public static readonly string[] Bones =
        {
            "Hips", "Spine", "Spine1", "Spine2", "Neck", "LeftShoulder", "RightShoulder",
            "LeftUpLeg", "RightUpLeg", "LeftLeg", "RightLeg", "LeftFoot", "RightFoot",
            "LeftArm", "RightArm", "LeftForeArm", "RightForeArm"
        };

        public static readonly Dictionary<string, string> Parent = new Dictionary<string, string>
        {
            { "Spine", "Hips" }, { "Spine1", "Spine" }, { "Spine2", "Spine1" },
            { "Neck", "Spine2" }, { "LeftShoulder", "Spine2" }, { "RightShoulder", "Spine2" },
            { "LeftArm", "LeftShoulder" }, { "RightArm", "RightShoulder" },
            { "LeftForeArm", "LeftArm" }, { "RightForeArm", "RightArm" },
            { "LeftUpLeg", "Hips" }, { "RightUpLeg", "Hips" },
            { "LeftLeg", "LeftUpLeg" }, { "RightLeg", "RightUpLeg" },
            { "LeftFoot", "LeftLeg" }, { "RightFoot", "RightLeg" }
        };
    }
}

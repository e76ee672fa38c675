using System;
using System.Linq;
using Cylavia.MeadMakeover;
using Xunit;

namespace MeadMakeover.Tests
{
    [Collection("plugin")]
    public sealed class AppearanceRulesTests
    {
        private const string Body = "v1:10,20,-10,15,5,10,-5,15,20,10,5,10";

        private static float[] R(Vec3f v) => new[] { v.X, v.Y, v.Z }.Select(f => (float)Math.Round(f, 4)).ToArray();

        [Fact]
        public void BodyComposeKeepsEachWideningOnItsBone()
        {
            BodyValues v = BodyCodec.ParseForRender(Body, new BodyExposure());
            BodyPlan p = BodyCompose.Compute(v, new BodyOptions());
            Assert.Equal(new[] { 1.2f, 1f, 0.9f }, R(BodyCompose.NetScale(p, "Spine1")));
            Assert.Equal(new[] { 1.15f, 1.1f, 1.15f }, R(BodyCompose.NetScale(p, "LeftUpLeg")));
            foreach (string bone in new[] { "Spine2", "LeftForeArm", "LeftFoot" })
                Assert.Equal(new[] { 1f, 1f, 1f }, R(BodyCompose.NetScale(p, bone)));
            Assert.Equal(0.2f * BodyCompose.ShoulderHalfSpanMeters * 1.1f, p.ShoulderOffsetMeters, 5);
            Assert.Equal(new[] { 1.05f, 1.1f, 1.05f }, R(BodyCompose.NetScale(BodyCompose.Compute(v, new BodyOptions { CompensateRotated = false }), "LeftFoot")));
        }

        [Fact]
        public void ArmourCapsLimitGrowthOnlyByWornItems()
        {
            Func<string, string, ShapeStyle, float[]> caps = (c, l, st) =>
            {
                ArmorShapeCaps.Limits(c == null ? 0 : ArmorShapeCaps.Hash(c), l == null ? 0 : ArmorShapeCaps.Hash(l), 2.5f, out float b, out float t, st);
                return new[] { b, t };
            };
            Assert.Equal(new[] { 1.5f, 2f }, caps("ArmorIronChest", "ArmorIronLegs", ShapeStyle.Simple));
            Assert.Equal(new[] { 6f, 10f }, caps("ArmorIronChest", null, ShapeStyle.Refined));
            Assert.Equal(new[] { 2.5f, 2.5f }, caps("ArmorMysteryChest", null, ShapeStyle.Refined));
            Assert.Equal(new[] { 99f, 99f }, caps(null, null, ShapeStyle.Simple));
            Assert.Equal(new[] { 1.5f, 1f, -3f }, new[] { 4f, 1f, -3f }.Select(r => ArmorShapeCaps.Limit(r, 1.5f)));
        }

        [Fact]
        public void PublishWritesOnlyWhatDiffersAsOwnerAndIsThrottled()
        {
            var x = new BodyExposure();
            Func<bool, bool, string, string, string, PublishPlan> plan = (owner, eyesOn, zBody, zEyes, zShape) =>
                ZdoPublishLogicShape.Plan(owner, true, Body, "v1:2A1C14", "v1:1:0", "v1:8,6", zBody, zEyes, "", zShape, x, eyesOn, true, true);
            Assert.False(plan(false, true, "", "", "").Any);
            PublishPlan all = plan(true, true, null, "", "");
            Assert.Equal(new[] { Body, "v1:2A1C14", "v1:1:0", "v1:8,6" }, new[] { all.BodyValue, all.EyesValue, all.TattooValue, all.ShapeValue });
            PublishPlan some = plan(true, false, Body, "v1:2A1C14", "v1:8,6");
            Assert.Equal(new object[] { false, true, "", true, false }, new object[] { some.Body, some.Eyes, some.EyesValue, some.Tattoo, some.Shape });

            // Throttle: every call in a 5 s burst, then once a second.
            var t = new PublishThrottle(1.0, 5.0);
            t.Restart(100.0);
            Assert.Equal(new[] { true, true, true, true, false, false, true },
                new[] { 100.0, 100.05, 104.9, 105.0, 105.5, 105.99, 106.0 }.Select(t.ShouldCheck));
        }

        [Fact]
        public void CacheResolvesOncePerInputAndDropsRemovedPlayers()
        {
            var c = new RemoteAppearanceCache<int>(null);
            var x = new BodyExposure();
            bool ch;
            Func<int, string, bool, ResolvedAppearance> get = (k, body, eyesOn) => c.Resolve(k, body, "v1:2A1C14", "", null, x, eyesOn, true, true, out ch);
            ResolvedAppearance a = get(1, Body, true);
            Assert.NotNull(a.Plan);
            Assert.Same(a, get(1, Body, true));
            Assert.Null(get(1, Body, false).State.Eyes);
            ResolvedAppearance neutral = get(2, "", true);
            Assert.Null(neutral.Plan);
            Assert.Same(neutral, get(2, null, true));
            c.Remove(2);
            Assert.NotSame(neutral, get(2, null, true));
        }

        [Fact]
        public void PaintersRecolourOnlyTheirRegion()
        {
            const int W = 256, Row = (W - 1 - 20) * W; // atlas row 20, stored bottom-up
            byte[] buf = Enumerable.Repeat((byte)128, W * W * 4).ToArray();
            foreach (int x in new[] { 120, 100 }) // bluish texels: in the iris patch and beside it
                Array.Copy(new byte[] { 40, 40, 200 }, 0, buf, (Row + x) * 4, 3);
            byte[] old = (byte[])buf.Clone();
            Func<int[]> diff = () => Enumerable.Range(0, W * W).Where(p => buf[p * 4] != old[p * 4] || buf[p * 4 + 2] != old[p * 4 + 2]).ToArray();
            EyePainter.RecolorIris(buf, W, W, new EyeColor(0x2A, 0x1C, 0x14), 1f, 1f, 1f, true);
            Assert.Equal(new[] { Row + 120 }, diff());
            Assert.Equal(new byte[] { 0x2A, 0x1C, 0x14 }, buf.Skip((Row + 120) * 4).Take(3));
            old = (byte[])buf.Clone();
            TattooPainter.Paint(buf, W, W, 1, new TattooChoice(1, 0), 1f, 1f, 1f, true);
            int[] inked = diff();
            Assert.NotEmpty(inked);
            Assert.All(inked, p => Assert.True(p % W >= 8 && p % W <= 64 && p / W >= 12 && p / W <= 52));
        }

        [Fact]
        public void ShapeMovesTheZoneByTheRequestedCentimetresAndRefineKeepsTheSurface()
        {
            // A flat chest-front patch in mesh units (1/95 m, z up, front -y).
            const int C = 17, N = C * 19;
            float[] v = new float[N * 3], n = new float[N * 3], share = Enumerable.Repeat(1f, N).ToArray();
            for (int i = 0; i < N; i++)
            {
                v[3 * i] = (-0.2f + 0.025f * (i % C)) / 95f; v[3 * i + 1] = -0.12f / 95f; v[3 * i + 2] = (1.2f + 0.025f * (i / C)) / 95f;
                n[3 * i + 1] = -1f;
            }
            ShapeTuning tune = ShapeTuning.For(1);
            // Model 0 is the male body: its chest zone sits higher than the female's (model 1).
            Assert.True(ShapeTuning.For(0).Breast.CentreY > tune.Breast.CentreY);
            Func<float, ShapeStyle, float[]> move = (cm, style) =>
            {
                float[] o = new float[v.Length];
                ShapeDeform.Apply(v, n, share, new float[N], cm, 0f, tune, o, style);
                return o.Select((f, i) => (f - v[i]) * 95f).ToArray();
            };
            Func<float[], double> peak = d => Enumerable.Range(0, N).Max(i => Math.Sqrt(d[3 * i] * d[3 * i] + d[3 * i + 1] * d[3 * i + 1] + d[3 * i + 2] * d[3 * i + 2]));
            float[] four = move(4f, ShapeStyle.Simple), eight = move(8f, ShapeStyle.Simple), less = move(-4f, ShapeStyle.Simple);
            Assert.InRange(peak(four), 0.03, 0.04001);
            Assert.Equal(four.Select(f => Math.Round(f * 2, 5)), eight.Select(f => Math.Round((double)f, 5)));
            Assert.All(Enumerable.Range(0, N), i => Assert.True(four[3 * i + 1] <= 0f && less[3 * i + 1] >= 0f));
            Assert.Equal(0.04, peak(move(4f, ShapeStyle.Refined)), 4);
            Assert.All(move(0f, ShapeStyle.Refined), f => Assert.Equal(0f, f));

            // Refinement splits near the zone and keeps the area.
            int[] tris = Enumerable.Range(0, N - C).Where(a => a % C < C - 1).SelectMany(a => new[] { a, a + 1, a + C + 1, a, a + C + 1, a + C }).ToArray();
            ShapeMeshPlan plan = ShapeRefine.Build(v, tris, tune, 2);
            Assert.True(plan.NewCount > 0);
            float[] p = ShapeRefine.Expand(v, 3, plan, false);
            Func<int[], double> area = t => Enumerable.Range(0, t.Length / 3).Sum(k =>
            {
                int a = t[3 * k] * 3, b = t[3 * k + 1] * 3, c = t[3 * k + 2] * 3;
                return Math.Abs((p[b] - p[a]) * (p[c + 2] - p[a + 2]) - (p[c] - p[a]) * (p[b + 2] - p[a + 2])) / 2.0;
            });
            Assert.Equal(area(tris), area(plan.SkinTris), 9);
        }
    }
}

/*
 * Reshapes a skinned mesh around breast and butt zones. ShapeRefine.Build first subdivides
 * triangles near those zones and records two parent vertices for every added vertex. Expand and
 * BoneBlend.Blend then derive each added vertex's attributes and bone weights from its parents.
 * ShapeDeform.Apply converts mesh coordinates into a scaled zone space, adds up the offsets from
 * both zones per vertex and writes them back, and RecomputeNormals refreshes the normals of the
 * vertices that moved. ArmorShapeCaps looks up per-item centimetre limits in one of two tables
 * chosen by style, and Limit clamps a requested size to them.
 */
using System;
using System.Collections.Generic;

namespace Cylavia.MeadMakeover
{
    public static class ShapeRefine
    {
        /// <summary>
        /// Margin passed to each zone's InRegion test when Build decides which vertices count as
        /// shaped.
        /// </summary>
        public const float RegionMargin = 1.35f;
        public const int DefaultLevels = 3;

        /// <summary>
        /// Splits, level by level, every triangle edge that touches a shaped vertex. The returned
        /// plan holds no positions. Entry j of ParentA and ParentB names the two vertices that
        /// added vertex OriginalCount + j was averaged from, so Expand(verts, 3, plan, false)
        /// rebuilds the refined positions. The inputs are left unchanged because positions are
        /// copied into a list and the triangles are cloned.
        /// </summary>
        public static ShapeMeshPlan Build(float[] verts, int[] skinTris, ShapeTuning tuning, int levels)
        {
            int count = verts.Length / 3;
            ShapeMeshPlan plan = new ShapeMeshPlan { OriginalCount = count };
            List<float> outVerts = new List<float>(verts);
            List<int> parentA = new List<int>();
            List<int> parentB = new List<int>();
            int[] tris = (int[])skinTris.Clone();

            for (int level = 0; level < levels; level++)
            {
                int current = outVerts.Count / 3;
                // Vertices added by earlier levels are tested as well, because current counts
                // them. Positions are scaled and their axes swapped (mesh z second, negated mesh y
                // third) to match the zone space ShapeDeform uses.
                bool[] shaped = new bool[current];
                for (int v = 0; v < current; v++)
                {
                    float px = ShapeDeform.MeshToWorld * outVerts[v * 3];
                    float pz = ShapeDeform.MeshToWorld * outVerts[v * 3 + 2];
                    float py = -ShapeDeform.MeshToWorld * outVerts[v * 3 + 1];
                    shaped[v] = tuning.Breast.InRegion(px, pz, py, RegionMargin) || tuning.Butt.InRegion(px, pz, py, RegionMargin);
                }

                // One key per point position, so a seam split apart by UVs still finds its neighbour.
                Dictionary<string, int> key = new Dictionary<string, int>();
                int[] identity = new int[current];
                for (int v = 0; v < current; v++)
                {
                    // Coordinates rounded to millionths form the key, so points that round alike
                    // share an id. Ids are dense from 0, in first-seen order.
                    string k = Math.Round(outVerts[v * 3] * 1e6) + "|" + Math.Round(outVerts[v * 3 + 1] * 1e6) + "|" + Math.Round(outVerts[v * 3 + 2] * 1e6);
                    int id;
                    if (!key.TryGetValue(k, out id)) { id = key.Count; key[k] = id; }
                    identity[v] = id;
                }

                // Edges of every triangle with at least one shaped corner, stored as unordered
                // pairs of position ids. Both copies of a UV seam edge are selected together, so
                // neither side is split alone.
                HashSet<long> seams = new HashSet<long>();
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                    if (!shaped[a] && !shaped[b] && !shaped[c]) continue;
                    seams.Add(Key(identity[a], identity[b]));
                    seams.Add(Key(identity[b], identity[c]));
                    seams.Add(Key(identity[c], identity[a]));
                }
                // No triangle touches a zone, and nothing was added at this level, so later levels
                // would find nothing either.
                if (seams.Count == 0) break;

                // Keyed by the actual vertex pair, not the position pair. The two seam copies of
                // one edge each get their own midpoint, so their differing attributes stay apart,
                // while two triangles sharing an edge share one midpoint.
                Dictionary<long, int> midpoint = new Dictionary<long, int>();
                List<int> result = new List<int>(tris.Length * 2);
                int[] pts = new int[3];
                int[] mids = new int[3];

                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    pts[0] = tris[t];
                    pts[1] = tris[t + 1];
                    pts[2] = tris[t + 2];

                    int split = 0;
                    for (int e = 0; e < 3; e++)
                    {
                        int x = pts[e], y = pts[(e + 1) % 3];
                        long k = Key(x, y);
                        if (seams.Contains(Key(identity[x], identity[y])))
                        {
                            int m;
                            if (!midpoint.TryGetValue(k, out m))
                            {
                                // The new index is the vertex count before appending, and parents
                                // are stored lowest index first. This keeps entry j of the parent
                                // lists aligned with vertex OriginalCount + j.
                                m = outVerts.Count / 3;
                                midpoint[k] = m;
                                int lo = Math.Min(x, y), hi = Math.Max(x, y);
                                outVerts.Add((outVerts[lo * 3] + outVerts[hi * 3]) * 0.5f);
                                outVerts.Add((outVerts[lo * 3 + 1] + outVerts[hi * 3 + 1]) * 0.5f);
                                outVerts.Add((outVerts[lo * 3 + 2] + outVerts[hi * 3 + 2]) * 0.5f);
                                parentA.Add(lo);
                                parentB.Add(hi);
                            }
                            mids[e] = m;
                            split++;
                        }
                        else mids[e] = -1;
                    }

                    int u = pts[0], v1 = pts[1], w = pts[2];
                    if (split == 0) { Add(result, u, v1, w); continue; }
                    // All three edges are split: three corner triangles plus the middle one, each
                    // keeping the original winding. mids[0] halves pts0–pts1, mids[1] halves
                    // pts1–pts2, and mids[2] halves pts2–pts0.
                    if (split == 3) { Add(result, u, mids[0], mids[2]); Add(result, mids[0], v1, mids[1]); Add(result, mids[2], mids[1], w); Add(result, mids[0], mids[1], mids[2]); continue; }

                    if (split == 1)
                    {
                        // With one split edge e from a to b, the triangle is cut from its midpoint
                        // m to the opposite corner c. For example, if only edge 1 is split, then a
                        // = pts[1], b = pts[2] and c = pts[0].
                        int e = mids[0] >= 0 ? 0 : (mids[1] >= 0 ? 1 : 2);
                        int a = pts[e], b = pts[(e + 1) % 3], c = pts[(e + 2) % 3];
                        int m = mids[e];
                        Add(result, a, m, c);
                        Add(result, m, b, c);
                        continue;
                    }

                    // With two split edges, fan is the index of the unsplit edge, which runs from
                    // apex to p1. q1 halves p1–p2 and q2 halves p2–apex, so q1, p2, q2 is the
                    // corner cut off at p2. The remaining quad p1, q1, q2, apex is divided along
                    // its shorter diagonal.
                    int fan = mids[0] < 0 ? 0 : (mids[1] < 0 ? 1 : 2);
                    int p1 = pts[(fan + 1) % 3], p2 = pts[(fan + 2) % 3], apex = pts[fan];
                    int q1 = mids[(fan + 1) % 3], q2 = mids[(fan + 2) % 3];
                    Add(result, q1, p2, q2);
                    // Dist returns squared lengths, which rank the two diagonals the same way true
                    // lengths do. A tie picks the p1–q2 diagonal.
                    if (Dist(outVerts, p1, q2) <= Dist(outVerts, q1, apex))
                    {
                        Add(result, p1, q1, q2);
                        Add(result, p1, q2, apex);
                    }
                    else
                    {
                        Add(result, p1, q1, apex);
                        Add(result, q1, q2, apex);
                    }
                }

                // This level's triangles feed the next one, so triangles made earlier that still
                // touch a shaped vertex can be split again.
                tris = result.ToArray();
            }

            plan.ParentA = parentA.ToArray();
            plan.ParentB = parentB.ToArray();
            plan.SkinTris = tris;
            return plan;
        }

        private static void Add(List<int> l, int a, int b, int c) { l.Add(a); l.Add(b); l.Add(c); }
        /// <summary>
        /// Order-independent edge key: the smaller index goes in the high 32 bits and the larger in
        /// the low 32 bits. Key(5, 2) and Key(2, 5) both give (2 &lt;&lt; 32) | 5.
        /// </summary>
        private static long Key(int u, int v) { return u < v ? ((long)u << 32 | (uint)v) : ((long)v << 32 | (uint)u); }

        /// <summary>
        /// Squared Euclidean distance between vertices a and b of a flat xyz list.
        /// </summary>
        private static float Dist(List<float> p, int a, int b)
        {
            float dx = p[a * 3] - p[b * 3], dy = p[a * 3 + 1] - p[b * 3 + 1], dz = p[a * 3 + 2] - p[b * 3 + 2];
            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>
        /// Extends a per-vertex attribute array of stride floats per vertex to the plan's total
        /// count. Originals are copied, and each added vertex gets the average of its two parents.
        /// Parents are read from the output, and every added vertex has a higher index than both
        /// its parents, so midpoints of midpoints see values that are already filled. With
        /// normalize set, the first three components are rescaled to unit length: parents (1,0,0)
        /// and (0,1,0) average to (0.5,0.5,0), which becomes about (0.707,0.707,0).
        /// </summary>
        public static float[] Expand(float[] attr, int stride, ShapeMeshPlan plan, bool normalize)
        {
            float[] outA = new float[plan.TotalCount * stride];
            // If attr holds fewer than OriginalCount vertices, the remaining original slots stay
            // zero.
            Array.Copy(attr, outA, Math.Min(attr.Length, plan.OriginalCount * stride));
            for (int m = 0; m < plan.NewCount; m++)
            {
                int o = (plan.OriginalCount + m) * stride;
                int a = plan.ParentA[m] * stride, b = plan.ParentB[m] * stride;
                for (int d = 0; d < stride; d++) outA[o + d] = (outA[a + d] + outA[b + d]) * 0.5f;
                if (normalize && stride >= 3)
                {
                    float len = (float)Math.Sqrt(outA[o] * outA[o] + outA[o + 1] * outA[o + 1] + outA[o + 2] * outA[o + 2]);
                    // A near-zero average, such as from opposite parent normals, is left
                    // unnormalised rather than divided by almost nothing.
                    if (len > 1e-9f) { outA[o] /= len; outA[o + 1] /= len; outA[o + 2] /= len; }
                }
            }
            return outA;
        }
    }

    public static class BoneBlend
    {
        /// <summary>An inserted vertex takes both parents' influences at half weight. Keeps each weight set sorted and normalised.</summary>
        public static void Blend(int[] ia, float[] wa, int[] ib, float[] wb, int[] outIdx, float[] outW)
        {
            // Each parent weight is halved, duplicate bones are merged and non-positive weights
            // are dropped. For example, a = {3: 1.0} and b = {3: 0.5, 7: 0.5} give bone 3 → 0.75
            // and bone 7 → 0.25. With four output slots this yields [3, 7, 0, 0] and [0.75, 0.25,
            // 0, 0].
            var idx = new List<int>(8);
            var w = new List<float>(8);
            for (int i = 0; i < ia.Length; i++) Accumulate(idx, w, ia[i], wa[i] * 0.5f);
            for (int i = 0; i < ib.Length; i++) Accumulate(idx, w, ib[i], wb[i] * 0.5f);
            // Insertion sort, highest weight first, so truncating to outIdx.Length keeps the
            // strongest bones. Because it swaps only on strictly greater, equal weights keep
            // first-parent order.
            for (int i = 1; i < idx.Count; i++)
                for (int j = i; j > 0 && w[j] > w[j - 1]; j--)
                {
                    int t = idx[j]; idx[j] = idx[j - 1]; idx[j - 1] = t;
                    float f = w[j]; w[j] = w[j - 1]; w[j - 1] = f;
                }
            float total = 0f;
            for (int k = 0; k < outIdx.Length; k++) { outIdx[k] = k < idx.Count ? idx[k] : 0; outW[k] = k < idx.Count ? w[k] : 0f; total += outW[k]; }
            // Renormalising restores a sum of 1 when influences were cut off by the slot count. If
            // no weight was positive, the outputs stay all zero.
            if (total > 1e-9f) for (int k = 0; k < outW.Length; k++) outW[k] /= total;
        }

        private static void Accumulate(List<int> idx, List<float> w, int bone, float weight)
        {
            // Non-positive weights are skipped, so they never take up a slot.
            if (weight <= 0f) return;
            int at = idx.IndexOf(bone);
            if (at >= 0) w[at] += weight; else { idx.Add(bone); w.Add(weight); }
        }
    }

    public static class ShapeDeform
    {
        /// <summary>
        /// Scale from mesh units to the zone space that the tuning values are written in. Apply
        /// divides by it again to turn offsets back into mesh units.
        /// </summary>
        public const float MeshToWorld = 95f;

        /// <summary>
        /// Writes the deformed positions of verts into outVerts and returns how many vertices
        /// moved. After the buffer check, outVerts is first filled with the rest positions, so when
        /// both sizes are zero the result is an unchanged copy and the normals are never checked. A
        /// null share array skips its zone. Offsets from both zones add together per vertex.
        /// </summary>
        public static int Apply(float[] verts, float[] restNormals, float[] breastShare, float[] buttShare, float breastCm, float buttCm, ShapeTuning tuning, float[] outVerts, ShapeStyle style = ShapeStyle.Refined)
        {
            if (verts == null || outVerts == null || outVerts.Length != verts.Length) throw new ArgumentException("buffers");
            Array.Copy(verts, outVerts, verts.Length);
            if (breastCm == 0f && buttCm == 0f) return 0;
            if (restNormals == null || restNormals.Length != verts.Length) throw new ArgumentException("normals");

            ShapeTuning t = tuning ?? ShapeTuning.For(1, 0f, 0f, 1f);
            int count = verts.Length / 3;
            // Zone space: x is mesh x, the second axis is mesh z and the third is negated mesh y,
            // all scaled by MeshToWorld. Normals are mapped the same way but not scaled, and only
            // their third (depth) component reaches the zones.
            float[] px = new float[count], py = new float[count], pz = new float[count], wx = new float[count], wz = new float[count], wy = new float[count];
            for (int i = 0; i < count; i++)
            {
                px[i] = MeshToWorld * verts[i * 3]; pz[i] = MeshToWorld * verts[i * 3 + 2]; py[i] = -MeshToWorld * verts[i * 3 + 1];
                wx[i] = restNormals[i * 3]; wz[i] = restNormals[i * 3 + 2]; wy[i] = -restNormals[i * 3 + 1];
            }

            float[] dx = new float[count], dy = new float[count], dz = new float[count];
            if (style == ShapeStyle.Simple)
            {
                ZoneSimple(t.Breast, breastCm, breastShare, px, pz, py, wy, dx, dy, dz);
                ZoneSimple(t.Butt, buttCm, buttShare, px, pz, py, wy, dx, dy, dz);
            }
            else
            {
                Zone(t.Breast, breastCm, breastShare, px, pz, py, wy, dx, dy, dz);
                Zone(t.Butt, buttCm, buttShare, px, pz, py, wy, dx, dy, dz);
            }
            int moved = 0;
            for (int i = 0; i < count; i++)
            {
                if (dx[i] == 0f && dy[i] == 0f && dz[i] == 0f) continue;
                // Zone-space deltas are mapped back: the second axis returns to mesh z and the
                // negated third axis to mesh y, both divided by MeshToWorld.
                outVerts[i * 3] += dx[i] / MeshToWorld; outVerts[i * 3 + 1] += -dz[i] / MeshToWorld; outVerts[i * 3 + 2] += dy[i] / MeshToWorld;
                moved++;
            }
            return moved;
        }

        /// <summary>Smoothstep from a to b: 0 before a, 1 past b.</summary>
        public static float Smooth(float a, float b, float x)
        {
            // When a is greater than b the ramp runs backwards, as in Smooth(1, 0.8, r): r = 0.9
            // gives s = 0.5 and a result of 0.5, and any r at or below 0.8 gives 1.
            float s = (x - a) / (b - a);
            if (s <= 0f) return 0f;
            if (s >= 1f) return 1f;
            return s * s * (3f - 2f * s);
        }

        /// <summary>Raised cosine over the squared radius: 1 at the centre, 0 at and beyond the rim.</summary>
        public static float Bell(float t2)
        {
            if (t2 >= 1f) return 0f;
            // The square root turns t2 back into a radius fraction: t2 = 0.25 gives 0.5, and since
            // cos(π/2) = 0 the result is 0.5.
            return 0.5f * (1f + (float)Math.Cos(Math.PI * Math.Sqrt(t2)));
        }

        /// <summary>
        /// Per-vertex strength of one zone, from 0 to 1. It is the product of five ramps: an
        /// elliptical bell around the centre, how far the normal faces the zone's side, how far the
        /// position lies toward that side, a guard on distance from the midline, and the vertex's
        /// share. Using |x| mirrors one centre onto both sides of the body. Front flips the sign of
        /// both depth tests for a rear zone.
        /// </summary>
        public static float[] Mask(ShapeZone z, float[] share, float[] wx, float[] wy, float[] wz, float[] nz)
        {
            int count = wx.Length;
            float[] m = new float[count];
            for (int i = 0; i < count; i++)
            {
                if (share == null || share[i] <= 0f) continue;
                float x = Math.Abs(wx[i]);
                float xn = (x - z.CentreX) / z.RadiusX;
                float yd = wy[i] - z.CentreY;
                // Heights above the centre are scaled by RadiusUp and those below by RadiusDown,
                // so the zone can reach further one way than the other.
                float yn = yd >= 0f ? yd / z.RadiusUp : yd / z.RadiusDown;
                float circle = Bell(xn * xn + yn * yn);
                if (circle == 0f) continue;
                float facing = Smooth(z.FaceFrom, z.FaceTo, z.Front ? nz[i] : -nz[i]);
                if (facing == 0f) continue;
                float depth = Smooth(z.DepthFrom, z.DepthTo, z.Front ? wz[i] : -wz[i]);
                if (depth == 0f) continue;
                float guard = Smooth(z.GuardFrom, z.GuardTo, x);
                // Share ramps from 0 at MinShare - 0.15 to full strength at MinShare. With
                // MinShare 0.5, a share of 0.425 counts half.
                float meat = Smooth(z.MinShare - 0.15f, z.MinShare, share[i]);
                m[i] = circle * facing * depth * guard * meat;
            }
            return m;
        }

        /// <summary>(1 - (d/radius)^2)^2 inside the radius, zero at and beyond it.</summary>
        public static float Falloff(float d, float radius)
        {
            // At half the radius, s = 1 - 0.25 = 0.75, which squares to 0.5625.
            float s = 1f - (d / radius) * (d / radius);
            return s > 0f ? s * s : 0f;
        }

        /// <summary>Pushes each vertex away from the zone centre, scaled so the largest push equals the requested centimetres.</summary>
        private static void ZoneSimple(ShapeZone z, float cm, float[] share, float[] wx, float[] wy, float[] wz, float[] nz, float[] dx, float[] dy, float[] dz)
        {
            // Two passes. The first stores each vertex's raw push, its offset from the mirrored
            // zone centre times falloff and weight, and records the largest magnitude. The second
            // rescales every push so that this largest one becomes cm / 100, then clamps its
            // direction. A negative cm makes the scale negative, so pushes point back toward the
            // centre.
            int count = wx.Length;
            if (cm == 0f || share == null) return;
            float[] tx = new float[count], ty = new float[count], tz = new float[count];
            float peak = 0f;
            for (int i = 0; i < count; i++)
            {
                if (share[i] <= 0f) continue;
                float x = Math.Abs(wx[i]);
                float xn = (x - z.CentreX) / z.SimpleRadiusX;
                float yd = wy[i] - z.CentreY;
                float yn = yd >= 0f ? yd / z.SimpleRadiusUp : yd / z.SimpleRadiusDown;
                float r = (float)Math.Sqrt(xn * xn + yn * yn);
                if (r >= 1f) continue;
                // Inverted ramp: full weight inside 0.8 of the ellipse, fading to 0 at its edge.
                float circle = Smooth(1f, 0.8f, r);
                float facing = Smooth(z.FaceFrom, z.FaceTo, z.Front ? nz[i] : -nz[i]);
                float depth = Smooth(z.DepthFrom, z.DepthTo, z.Front ? wz[i] : -wz[i]);
                float guard = Smooth(z.GuardFrom, z.GuardTo, x);
                float meat = Smooth(z.MinShare - 0.15f, z.MinShare, share[i]);
                float weight = circle * facing * depth * guard * meat;
                if (weight <= 0f) continue;
                // Math.Sign restores the side that Math.Abs removed, so the centre used is
                // +CentreX or -CentreX. A vertex exactly on x = 0 is measured from the midline.
                int side = Math.Sign(wx[i]);
                float cx = wx[i] - side * z.CentreX;
                float cy = wy[i] - z.CentreY;
                float cz = wz[i] - z.SimpleCentreZ;
                float len = (float)Math.Sqrt(cx * cx + cy * cy + cz * cz);
                float push = Falloff(len, z.SimpleRadius) * weight;
                if (push <= 0f) continue;
                tx[i] = cx * push; ty[i] = cy * push; tz[i] = cz * push;
                float magnitude = (float)Math.Sqrt(tx[i] * tx[i] + ty[i] * ty[i] + tz[i] * tz[i]);
                if (magnitude > peak) peak = magnitude;
            }
            if (peak <= 0f) return;
            float scale = cm / 100f / peak;
            for (int i = 0; i < count; i++)
            {
                if (tx[i] == 0f && ty[i] == 0f && tz[i] == 0f) continue;
                float X = tx[i] * scale, Y = ty[i] * scale, Z = tz[i] * scale;
                if (cm > 0f)
                {
                    // Enlargement grows away from the body; it never pulls geometry inward.
                    if (z.Front) { if (Z < 0f) Z = 0f; }
                    else { if (Z > 0f) Z = 0f; if (Y < 0f) Y = 0f; }
                }
                else
                {
                    // Reduction is softly capped at the local thickness above the flat back, then clipped to the zone's own side.
                    float gap = Math.Max(0f, z.Front ? wz[i] - z.FlatZ : z.FlatZ - wz[i]);
                    float length = Math.Abs(Z);
                    if (length > 1e-9f)
                    {
                        // Soft cap: the new depth is gap·tanh(|Z|/gap), which always stays below
                        // gap. For example, gap 0.02 and |Z| 0.02 give about 0.0152. The same
                        // factor scales X and Y, so the direction is kept. With no gap the vertex
                        // does not move, and when Z is zero no cap applies.
                        float factor = gap > 1e-6f ? (float)(gap * Math.Tanh(length / gap)) / length : 0f;
                        X *= factor; Y *= factor; Z *= factor;
                    }
                    if (z.Front) { if (Z > 0f) Z = 0f; } else { if (Z < 0f) Z = 0f; if (Y > 0f) Y = 0f; }
                }
                dx[i] += X; dy[i] += Y; dz[i] += Z;
            }
        }

        /// <summary>Pushes each masked vertex along a domed direction, scaled by its mask value relative to the strongest mask value on the mesh.</summary>
        private static void Zone(ShapeZone z, float cm, float[] share, float[] wx, float[] wy, float[] wz, float[] nz, float[] dx, float[] dy, float[] dz)
        {
            // The scale is relative to the strongest mask value, so the vertex with the peak mask
            // moves exactly cm / 100 along its unit direction and all others proportionally less.
            int count = wx.Length;
            if (cm == 0f || share == null) return;
            float[] mask = Mask(z, share, wx, wy, wz, nz);
            float peak = 0f;
            for (int i = 0; i < count; i++) if (mask[i] > peak) peak = mask[i];
            if (peak <= 0f) return;
            float facing = z.Front ? 1f : -1f;
            for (int i = 0; i < count; i++)
            {
                if (mask[i] <= 0f) continue;
                int side = Math.Sign(wx[i]);
                // ix and iy are signed offsets from the mirrored centre in radius units. Dome
                // tilts the push away from the centre in proportion to them, and OutX adds a
                // constant lean away from the midline. The depth component is ±1 before dividing
                // by l. At the centre with OutX 0, the push runs straight along depth, and a
                // vertex on x = 0 gets no sideways part.
                float ix = side * (Math.Abs(wx[i]) - z.CentreX) / z.RadiusX;
                float iy = (wy[i] - z.CentreY) / (wy[i] >= z.CentreY ? z.RadiusUp : z.RadiusDown);
                float u = z.Dome * ix + side * z.OutX, v = z.Dome * iy;
                float l = (float)Math.Sqrt(u * u + v * v + facing * facing);
                float scale = cm / 100f * (mask[i] / peak);
                float X, Y, Z;
                if (cm > 0f)
                {
                    // Enlargement never pushes into the body.
                    X = u / l * scale; Y = v / l * scale; Z = facing / l * scale;
                    if (z.Front ? Z < 0f : Z > 0f) Z = 0f;
                }
                else
                {
                    // Reduction is capped so a cup shrinks toward the body's flat back but never passes it, however strong the slider.
                    float gap = Math.Max(0f, z.Front ? wz[i] - z.FlatZ : z.FlatZ - wz[i]);
                    float length = Math.Abs(scale);
                    // Here the cap applies to the whole push length, not just depth: a negative
                    // scale reverses the direction, and the vector shrinks to length
                    // gap·tanh(|scale|/gap), which never reaches gap.
                    float factor = length > 1e-9f && gap > 1e-6f ? (float)(gap * Math.Tanh(length / gap)) / length : 0f;
                    X = u / l * scale * factor; Y = v / l * scale * factor; Z = facing / l * scale * factor;
                }
                dx[i] += X; dy[i] += Y; dz[i] += Z;
            }
        }

        /// <summary>Area-weighted normal per vertex, over moved vertices only. Position is keyed at micrometre resolution, so a seam split apart by UVs keeps one normal.</summary>
        public static void RecomputeNormals(float[] verts, int[] tris, float[] normals, bool[] moved)
        {
            // Face normals are unnormalised cross products (b - a) × (c - a). Their length is
            // twice the triangle area, so larger faces weigh more, and the winding sets which side
            // they point to. Vertices not flagged in moved keep their existing normal, as do moved
            // vertices whose summed normal is near zero.
            int count = verts.Length / 3;
            Dictionary<long, float[]> acc = new Dictionary<long, float[]>();
            Func<int, long> key = i => Quant(verts[i * 3]) * 73856093L ^ Quant(verts[i * 3 + 1]) * 19349663L ^ Quant(verts[i * 3 + 2]) * 83492791L;
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                float abx = verts[b * 3] - verts[a * 3], aby = verts[b * 3 + 1] - verts[a * 3 + 1], abz = verts[b * 3 + 2] - verts[a * 3 + 2];
                float acx = verts[c * 3] - verts[a * 3], acy = verts[c * 3 + 1] - verts[a * 3 + 1], acz = verts[c * 3 + 2] - verts[a * 3 + 2];
                float nx = aby * acz - abz * acy, ny = abz * acx - abx * acz, nz = abx * acy - aby * acx;
                foreach (int v in new int[] { a, b, c })
                {
                    float[] sum;
                    long k = key(v);
                    if (!acc.TryGetValue(k, out sum)) { sum = new float[3]; acc[k] = sum; }
                    sum[0] += nx; sum[1] += ny; sum[2] += nz;
                }
            }
            for (int v = 0; v < count; v++)
            {
                if (!moved[v]) continue;
                float[] sum;
                if (!acc.TryGetValue(key(v), out sum)) continue;
                float len = (float)Math.Sqrt(sum[0] * sum[0] + sum[1] * sum[1] + sum[2] * sum[2]);
                if (len < 1e-12f) continue;
                normals[v * 3] = sum[0] / len; normals[v * 3 + 1] = sum[1] / len; normals[v * 3 + 2] = sum[2] / len;
            }
        }

        private static long Quant(float v) { return (long)Math.Round(v * 1e6); }
    }

    /// <summary>Per-item limits, in centimetres, on breast and butt deformation. 99 stands in for "no limit".</summary>
    public static class ArmorShapeCaps
    {
        public const float Unlimited = 99f;
        public const float UnknownCm = 1f;

        /// <summary>
        /// Fields are public and mutable, and Lookup returns the table's own instances, so changing
        /// a returned Caps changes every later lookup of that item.
        /// </summary>
        public sealed class Caps
        {
            public float Breast;
            public float Butt;

            public Caps(float breast, float butt)
            {
                Breast = breast;
                Butt = butt;
            }
        }

        /// <summary>
        /// Caps used when the style is Simple. Table serves every other style.
        /// </summary>
        private static readonly Dictionary<int, Caps> SimpleTable = BuildSimple();
        /// <summary>
        /// Returned for hash 0, an empty slot: no limit on either size.
        /// </summary>
        private static readonly Caps NoneWorn = new Caps(Unlimited, Unlimited);

        private static Dictionary<int, Caps> BuildSimple()
        {
            var t = new Dictionary<int, Caps>();
            // Rows are keyed by Hash of the item name, so a repeated name would replace the
            // earlier row.
            Action<string, float, float> addS = (string name, float breast, float butt) => t[Hash(name)] = new Caps(breast, butt);
            addS("ArmorRagsChest", Unlimited, 5f);
            addS("ArmorLeatherChest", Unlimited, 5f);
            addS("ArmorTrollLeatherChest", Unlimited, 5f);
            addS("ArmorBronzeChest", 2f, 8f);
            addS("ArmorIronChest", 1.5f, 8f);
            addS("ArmorMageChest", 1f, 6f);
            addS("ArmorWolfChest", 2f, 3f);
            addS("ArmorFenringChest", 0f, 6f);
            addS("ArmorPaddedCuirass", 0f, 2f);
            addS("ArmorCarapaceChest", 2f, 6f);
            addS("ArmorRootChest", 2f, 2f);
            addS("ArmorHarvester1", 10f, 6f);
            addS("ArmorDress1", 10f, 6f);
            addS("ArmorTunic1", 10f, 6f);
            addS("ArmorMageChest_Ashlands", 5f, 1f);
            addS("ArmorAshlandsMediumChest", 3f, 4f);
            addS("ArmorBerserkerChest", 1.5f, 10f);
            addS("ArmorIronLegs", Unlimited, 2f);
            addS("ArmorWolfLegs", Unlimited, 2f);
            addS("ArmorBronzeLegs", Unlimited, 2f);
            addS("ArmorMageLegs", Unlimited, 2f);
            addS("ArmorPaddedGreaves", Unlimited, 2f);
            addS("ArmorRagsLegs", Unlimited, Unlimited);
            addS("ArmorLeatherLegs", Unlimited, Unlimited);
            addS("ArmorTrollLeatherLegs", Unlimited, Unlimited);
            return t;
        }

        private static readonly Dictionary<int, Caps> Table = Build();

        private static Dictionary<int, Caps> Build()
        {
            var t = new Dictionary<int, Caps>();
            Action<string, float, float> add = (string name, float breast, float butt) => t[Hash(name)] = new Caps(breast, butt);
            add("ArmorRagsChest", Unlimited, 10f);
            add("ArmorLeatherChest", Unlimited, 10f);
            add("ArmorTrollLeatherChest", Unlimited, 10f);
            add("ArmorBronzeChest", 10f, 10f);
            add("ArmorIronChest", 6f, 10f);
            add("ArmorMageChest", 2f, 10f);
            add("ArmorWolfChest", 5f, 4f);
            add("ArmorFenringChest", 0f, 10f);
            add("ArmorPaddedCuirass", 0.5f, 5f);
            add("ArmorCarapaceChest", 3f, 10f);
            add("ArmorRootChest", 5f, 4f);
            add("ArmorHarvester1", 10f, 5f);
            add("ArmorDress1", 10f, 10f);
            add("ArmorTunic1", 10f, 5f);
            add("ArmorMageChest_Ashlands", 10f, 2f);
            add("ArmorAshlandsMediumChest", 10f, 6f);
            add("ArmorBerserkerChest", 10f, 10f);
            add("ArmorIronLegs", Unlimited, 2f);
            add("ArmorWolfLegs", Unlimited, 2f);
            add("ArmorBronzeLegs", Unlimited, 2f);
            add("ArmorMageLegs", Unlimited, 2f);
            add("ArmorPaddedGreaves", Unlimited, 2f);
            add("ArmorRagsLegs", Unlimited, Unlimited);
            add("ArmorLeatherLegs", Unlimited, Unlimited);
            add("ArmorTrollLeatherLegs", Unlimited, Unlimited);
            return t;
        }

        /// <summary>Stable hash of an item name: two interleaved shift-and-xor streams over alternate characters, combined at the end.</summary>
        public static int Hash(string s)
        {
            // Arithmetic wraps under unchecked. Scanning stops at the first '\0', so any
            // characters after it are ignored. For an odd-length name, the last character feeds h1
            // only.
            unchecked
            {
                int h1 = 5381, h2 = h1;
                for (int i = 0; i < s.Length && s[i] != 0; i += 2)
                {
                    h1 = ((h1 << 5) + h1) ^ s[i];
                    if (i + 1 >= s.Length || s[i + 1] == 0) break;
                    h2 = ((h2 << 5) + h2) ^ s[i + 1];
                }
                return h1 + h2 * 1566083941;
            }
        }

        /// <summary>True when the item has a row in the caps table.</summary>
        public static bool IsKnown(int itemHash)
        {
            // Only Table is consulted here, not SimpleTable.
            return Table.ContainsKey(itemHash);
        }

        /// <summary>
        /// The breast limit comes from the chest slot alone. An unrecognised item caps both sizes
        /// at unknownCm, and an empty slot (hash 0) caps neither. With the refined table,
        /// ArmorIronChest (6, 10) and ArmorIronLegs (99, 2) give breast 6 and butt 2.
        /// </summary>
        public static void Limits(int chestHash, int legsHash, float unknownCm, out float breastCm, out float buttCm, ShapeStyle style = ShapeStyle.Refined)
        {
            Dictionary<int, Caps> table = style == ShapeStyle.Simple ? SimpleTable : Table;
            Caps chest = Lookup(table, chestHash, unknownCm);
            Caps legs = Lookup(table, legsHash, unknownCm);
            breastCm = chest.Breast;
            // The tighter of the chest and leg limits applies to the butt.
            buttCm = Math.Min(chest.Butt, legs.Butt);
        }

        private static Caps Lookup(Dictionary<int, Caps> table, int hash, float unknownCm)
        {
            if (hash == 0) return NoneWorn;
            Caps c;
            return table.TryGetValue(hash, out c) ? c : new Caps(unknownCm, unknownCm);
        }

        /// <summary>
        /// Only enlargement is capped. Zero or negative requests pass through unchanged, so
        /// Limit(-3, 6) returns -3 while Limit(8, 6) returns 6.
        /// </summary>
        public static float Limit(float requestedCm, float capCm)
        {
            if (requestedCm <= 0f) return requestedCm;
            return Math.Min(requestedCm, capCm);
        }
    }

    public sealed class ResolvedAppearance
    {
        public AppearanceState State;
        public BodyPlan Plan;
    }
}

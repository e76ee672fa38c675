/*
 * Swaps a player's visible body mesh for a skinned copy whose vertices are pushed out for breast
 * and butt size, and puts the original meshes back when both sizes are zero or the driver is
 * released. Update snapshots the equipment model table once per driver, caps the requested sizes
 * by the worn armor, works out which body model is shown, and asks GetOrBuild for a mesh keyed by
 * model, sizes and config version. GetOrBuild reads each base mesh once (ReadBase), refines it
 * once per model and config layout (GetRefined), deforms the refined vertices, recomputes normals
 * and caches the result. Drivers hold counted references through Update and ReleaseRef; Trim
 * destroys the least recently used unreferenced meshes above twelve, and Clear destroys them all.
 * The caches are static, so every driver shares them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Cylavia.MeadMakeover
{
    // Breast / butt volume that deforms the bind-pose mesh itself, so the sculpt is ON the body
    // and it follows animation.
    //   - The requested size is limited by the armor caps unless those caps are ignored.
    //   - The mesh is built lazily, once per (model, breast, butt, config version), and cached.
    internal static class BodyShape
    {
        // One read per base mesh.
        private sealed class BaseData
        {
            /// <summary>
            /// V and N are flat xyz arrays with three floats per vertex; Breast and Butt hold one
            /// 0..1 influence per vertex, taken from Share.
            /// </summary>
            public float[] V, N, Breast, Butt;
            /// <summary>
            /// One triangle index array per submesh, in submesh order.
            /// </summary>
            public List<int[]> Subs;
            /// <summary>
            /// Uv and Tan stay null when the mesh's array length differs from the vertex count; Bw
            /// then falls back to default weights.
            /// </summary>
            public Vector2[] Uv;
            public Vector4[] Tan;
            public BoneWeight[] Bw;
            // The refinement depends only on the base and the layout, so it is cached here.
            public readonly Dictionary<string, Refined> Refined = new Dictionary<string, Refined>();
        }

        // The refined base: the plan plus every per-vertex attribute expanded onto the new vertices.
        private sealed class Refined
        {
            /// <summary>
            /// The plan appends NewCount vertices after the originals, each built from ParentA and
            /// ParentB, for TotalCount vertices in all.
            /// </summary>
            public ShapeMeshPlan Plan;
            public float[] V, N, Breast, Butt;
            public Vector2[] Uv;
            public Vector4[] Tan;
            public BoneWeight[] Bw;
            public List<int[]> Subs;
            /// <summary>
            /// Every submesh's triangles concatenated, so normals are recomputed across the whole
            /// mesh.
            /// </summary>
            public int[] AllTris;
        }

        // A built mesh, counted by the drivers showing it and stamped for eviction.
        private sealed class Entry
        {
            public Mesh Mesh;
            /// <summary>
            /// Refs counts the drivers currently bound to this mesh; Used is a _clock stamp where a
            /// higher value means more recently used.
            /// </summary>
            public int Refs;
            public long Used;
        }

        /// <summary>
        /// Reflected item-hash fields of the worn chest and leg pieces; Hash reads 0 when a field
        /// is missing or cannot be read.
        /// </summary>
        private static readonly FieldInfo ChestField = AccessTools.Field(typeof(VisEquipment), "m_currentChestItemHash");
        private static readonly FieldInfo LegField = AccessTools.Field(typeof(VisEquipment), "m_currentLegItemHash");
        // Bones whose weight marks breast / butt influence.
        private static readonly string[] BreastBones = { "Spine", "Spine1", "Spine2" };
        private static readonly string[] ButtBones = { "Hips", "Spine", "LeftUpLeg", "RightUpLeg" };
        /// <summary>
        /// Keyed by the original mesh's instance ID; only Clear empties it.
        /// </summary>
        private static readonly Dictionary<int, BaseData> Bases = new Dictionary<int, BaseData>();
        /// <summary>
        /// Keys have the form "model|breast|butt|version", built in Update.
        /// </summary>
        private static readonly Dictionary<string, Entry> Cache = new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Increments on every build and bind, giving Trim its least-recently-used order.
        /// </summary>
        private static long _clock;
        /// <summary>
        /// Ensures the unreadable-mesh warning is logged only the first time.
        /// </summary>
        private static bool _warned;
        /// <summary>
        /// Diagnostic text, written only for the local player and the last built mesh.
        /// </summary>
        public static string LastInfo = "";
        public static string LastMeshInfo = "";
        private const int MaxEntries = 12;
        /// <summary>
        /// When set, Update skips ArmorShapeCaps.Limits and leaves both maxima at Unlimited.
        /// </summary>
        public static bool IgnoreArmorCaps;

        public static int CachedMeshes { get { return Cache.Count; } }

        /// <summary>
        /// Called with the requested shape; returns without changes whenever the player, equipment
        /// or body model cannot be identified.
        /// </summary>
        public static void Update(PlayerBodyDriver d, ShapeChoice shape)
        {
            Player pl = d.Player;
            if (pl == null) return;
            VisEquipment vis = pl.GetComponent<VisEquipment>();
            if (vis == null || vis.m_bodyModel == null || vis.m_models == null) return;
            SkinnedMeshRenderer smr = vis.m_bodyModel;
            // The snapshot is taken only on the first call, so later patched table entries are
            // never mistaken for originals; it holds new PlayerModel objects pointing at the same
            // meshes and materials.
            if (d.OrigModels == null)
            {
                d.OrigModels = new VisEquipment.PlayerModel[vis.m_models.Length];
                for (int i = 0; i < d.OrigModels.Length; i++)
                {
                    VisEquipment.PlayerModel m = vis.m_models[i];
                    d.OrigModels[i] = new VisEquipment.PlayerModel
                    {
                        m_mesh = m != null ? m.m_mesh : null,
                        m_baseMaterial = m != null ? m.m_baseMaterial : null
                    };
                }
            }
            // Unlimited is also compared against in LastInfo, where it prints as "any".
            float breastMax = ArmorShapeCaps.Unlimited, buttMax = ArmorShapeCaps.Unlimited;
            if (!IgnoreArmorCaps)
            {
                ArmorShapeCaps.Limits(Hash(ChestField, vis), Hash(LegField, vis),
                    MeadMakeoverPlugin.Cfg.UnknownArmorCapCm.Value,
                    out breastMax, out buttMax,
                    MeadMakeoverPlugin.Cfg.ShapeStyleSetting.Value);
            }
            // Requested sizes are converted from shape units to centimetres before the armor cap
            // is applied.
            float breast = ArmorShapeCaps.Limit(shape.Breast * ShapeLimits.CmPerUnit, breastMax);
            float butt = ArmorShapeCaps.Limit(shape.Butt * ShapeLimits.CmPerUnit, buttMax);
            // Only the local player's numbers are kept for display.
            if (object.ReferenceEquals(pl, Player.m_localPlayer))
            {
                LastInfo = "requested " + F(shape.Breast * ShapeLimits.CmPerUnit) + " / " + F(shape.Butt * ShapeLimits.CmPerUnit)
                    + " cm; armor allows " + (breastMax >= ArmorShapeCaps.Unlimited ? "any" : F(breastMax)) + " / "
                    + (buttMax >= ArmorShapeCaps.Unlimited ? "any" : F(buttMax)) + " cm; drawn " + F(breast) + " / " + F(butt)
                    + " cm" + (string.IsNullOrEmpty(LastMeshInfo) ? "" : "; mesh " + LastMeshInfo);
            }
            // Identify the body model: our own mesh maps back to the model we patched,
            // otherwise the shown mesh is matched against the original models.
            Mesh shared = smr.sharedMesh;
            // A model of -1 means the shown mesh is neither ours nor an original, and the method
            // stops below.
            int model = -1;
            if (d.ShapeMeshInUse != null && object.ReferenceEquals(shared, d.ShapeMeshInUse))
            {
                model = d.ShapeModel;
            }
            else
            {
                for (int i = 0; i < d.OrigModels.Length; i++)
                {
                    if (object.ReferenceEquals(shared, d.OrigModels[i].m_mesh)) { model = i; break; }
                }
            }
            if (model < 0) return;
            // Zero for both sizes means no deformation, so the originals are reinstated instead of
            // building an undeformed copy.
            if (breast == 0f && butt == 0f) { Restore(d, vis, smr, model); return; }
            // Rounding to three decimals lets close sizes share a mesh, e.g. 4.1231 and 4.1234
            // both become "4.123".
            string key = model.ToString(CultureInfo.InvariantCulture) + "|"
                + breast.ToString("0.###", CultureInfo.InvariantCulture) + "|"
                + butt.ToString("0.###", CultureInfo.InvariantCulture) + "|"
                + MeadMakeoverPlugin.Cfg.Version;
            // Already showing this exact mesh; nothing to rebind.
            if (d.ShapeKeyInUse == key && object.ReferenceEquals(shared, d.ShapeMeshInUse)) return;
            // The build starts from the original mesh of this model, never the shown one, so
            // deformations do not stack.
            Entry e = GetOrBuild(key, model, d.OrigModels[model].m_mesh, smr, breast, butt);
            // On a failed build the current binding is left untouched.
            if (e == null) return;
            // Drops the previous entry's count before taking the new one; if the key is unchanged
            // but the game swapped the mesh, the same entry goes down and back up by one.
            ReleaseRef(d);
            // Always restore the full model table before patching the selected body, so no
            // previously patched sibling is left in place.
            for (int i = 0; i < vis.m_models.Length; i++)
                vis.m_models[i] = new VisEquipment.PlayerModel
                {
                    m_mesh = d.OrigModels[i].m_mesh,
                    m_baseMaterial = d.OrigModels[i].m_baseMaterial
                };
            vis.m_models[model] = new VisEquipment.PlayerModel { m_mesh = e.Mesh, m_baseMaterial = d.OrigModels[model].m_baseMaterial };
            // The renderer is rebound as well as the model table.
            smr.sharedMesh = e.Mesh;
            e.Refs++;
            // Update bumps the count and the stamp before Trim runs, so the entry just bound
            // cannot be evicted.
            e.Used = ++_clock;
            d.ShapeMeshInUse = e.Mesh;
            d.ShapeKeyInUse = key;
            d.ShapeModel = model;
            Trim();
        }

        /// <summary>
        /// Safe to call when nothing is bound: ReleaseRef then only resets the driver's fields.
        /// </summary>
        public static void Release(PlayerBodyDriver d)
        {
            // Disable / unload / shutdown must not leave our deformed mesh bound -- restore the
            // original then drop the reference.
            try
            {
                Player pl = d.Player;
                VisEquipment vis = pl != null ? pl.GetComponent<VisEquipment>() : null;
                // Full restore only when the equipment, the snapshot and a bound model index are
                // all available; otherwise only the reference is dropped.
                if (vis != null && vis.m_bodyModel != null && d.OrigModels != null && d.ShapeModel >= 0)
                    Restore(d, vis, vis.m_bodyModel, d.ShapeModel);
                else ReleaseRef(d);
            }
            catch { ReleaseRef(d); }
        }

        /// <summary>
        /// Reinstates every model from the snapshot, resets the renderer when it still shows our
        /// mesh, then releases the reference.
        /// </summary>
        private static void Restore(PlayerBodyDriver d, VisEquipment vis, SkinnedMeshRenderer smr, int model)
        {
            // Nothing to restore when this driver never bound a shape.
            if (d.ShapeKeyInUse == null && d.ShapeMeshInUse == null) return;
            // Reinstate the original model table.
            for (int i = 0; i < vis.m_models.Length && i < d.OrigModels.Length; i++)
                vis.m_models[i] = new VisEquipment.PlayerModel
                {
                    m_mesh = d.OrigModels[i].m_mesh,
                    m_baseMaterial = d.OrigModels[i].m_baseMaterial
                };
            // Only reset the visible mesh if WE are still the one showing it, so a real equipment
            // change the game swapped in is never clobbered.
            if (d.ShapeMeshInUse != null && object.ReferenceEquals(smr.sharedMesh, d.ShapeMeshInUse)
                && model >= 0 && model < d.OrigModels.Length)
                smr.sharedMesh = d.OrigModels[model].m_mesh;
            // Clears the driver's binding, so a second Restore or Release returns at the first
            // check.
            ReleaseRef(d);
        }

        /// <summary>
        /// Releases the driver's hold on its cache entry and marks it unbound with ShapeModel -1,
        /// which Release checks.
        /// </summary>
        private static void ReleaseRef(PlayerBodyDriver d)
        {
            Entry e;
            // The count never goes below zero, and a key already evicted by Trim or Clear finds no
            // entry and only the driver fields are reset.
            if (d.ShapeKeyInUse != null && Cache.TryGetValue(d.ShapeKeyInUse, out e) && e.Refs > 0) e.Refs--;
            d.ShapeMeshInUse = null; d.ShapeKeyInUse = null; d.ShapeModel = -1;
        }

        // Full revert / shutdown: destroy our generated meshes (we own them -- Unity only frees
        // assets it loaded, so these would otherwise leak for the whole session).
        public static void Clear()
        {
            // Drivers keep their keys and mesh references; a later ReleaseRef finds no entry and
            // only resets the driver.
            foreach (Entry e in Cache.Values)
                if (e.Mesh != null) UnityEngine.Object.Destroy(e.Mesh);
            Cache.Clear();
            Bases.Clear();
        }

        /// <summary>
        /// One decimal, invariant culture: 12.345 prints as "12.3".
        /// </summary>
        private static string F(float v) { return v.ToString("0.#", CultureInfo.InvariantCulture); }
        /// <summary>
        /// The reflected value is unboxed as int; a null field or any read failure gives 0.
        /// </summary>
        private static int Hash(FieldInfo f, VisEquipment vis) { try { return f != null ? (int)f.GetValue(vis) : 0; } catch { return 0; } }

        /// <summary>
        /// Returns the cached entry for the key or builds one from the original mesh; null means
        /// unavailable, with a warning logged.
        /// </summary>
        private static Entry GetOrBuild(string key, int model, Mesh orig, SkinnedMeshRenderer smr, float breastCm, float buttCm)
        {
            Entry cached;
            // An entry whose Mesh was destroyed compares equal to null in Unity, so it is rebuilt
            // and replaced under the same key.
            if (Cache.TryGetValue(key, out cached) && cached.Mesh != null) return cached;
            try
            {
                // The original's vertices, weights and triangles are read on the CPU, which Unity
                // allows only on readable meshes.
                if (orig == null || !orig.isReadable)
                {
                    if (!_warned)
                    {
                        _warned = true;
                        MeadMakeoverPlugin.Log.LogWarning("Mead Makeover: the body mesh is not CPU-readable; breast/butt shape unavailable");
                    }
                    return null;
                }
                int baseId = orig.GetInstanceID();
                BaseData b;
                if (!Bases.TryGetValue(baseId, out b)) { b = ReadBase(orig, smr); Bases[baseId] = b; }
                Refined f = GetRefined(b, model, baseId);
                // Apply writes the deformed positions into d, the same flat layout and length as
                // f.V; its return value is reported as the moved count.
                float[] d = new float[f.V.Length];
                int n = ShapeDeform.Apply(f.V, f.N, f.Breast, f.Butt, breastCm, buttCm,
                    MeadMakeoverPlugin.Cfg.Tuning(model), d, MeadMakeoverPlugin.Cfg.ShapeStyleSetting.Value);
                int count = f.V.Length / 3;
                bool[] moved = new bool[count];
                // A clone, so recomputing normals never alters the cached refined normals shared
                // by later builds.
                float[] outNrm = (float[])f.N.Clone();
                // Exact float comparison flags each vertex whose position Apply changed; this mask
                // goes to RecomputeNormals.
                for (int i = 0; i < count; i++)
                    moved[i] = d[i * 3] != f.V[i * 3] || d[i * 3 + 1] != f.V[i * 3 + 1] || d[i * 3 + 2] != f.V[i * 3 + 2];
                ShapeDeform.RecomputeNormals(d, f.AllTris, outNrm, moved);

                Mesh m = new Mesh();
                m.name = "MeadMakeover_Shape_" + key;
                // The index format is copied from the original mesh.
                m.indexFormat = orig.indexFormat;
                Vector3[] verts = new Vector3[count];
                Vector3[] nrms = new Vector3[count];
                for (int i = 0; i < count; i++)
                {
                    verts[i] = new Vector3(d[i * 3], d[i * 3 + 1], d[i * 3 + 2]);
                    nrms[i] = new Vector3(outNrm[i * 3], outNrm[i * 3 + 1], outNrm[i * 3 + 2]);
                }
                m.vertices = verts;
                m.normals = nrms;
                if (f.Tan != null) m.tangents = f.Tan;
                if (f.Uv != null) m.uv = f.Uv;
                // Bone weights index smr.bones, so the original bindposes are reused unchanged.
                m.boneWeights = f.Bw;
                m.bindposes = orig.bindposes;
                m.subMeshCount = f.Subs.Count;
                // Bounds are skipped per submesh and computed once after all triangles are set.
                for (int s = 0; s < f.Subs.Count; s++) m.SetTriangles(f.Subs[s], s, false);
                m.RecalculateBounds();
                // A new entry starts with zero references; Update counts the driver right after.
                Entry e = new Entry { Mesh = m, Used = ++_clock };
                Cache[key] = e;
                // Reports the original vertex count against the refined one, e.g. "Simple: 5000 ->
                // 5000 vertices, n moved" when nothing was added.
                LastMeshInfo = MeadMakeoverPlugin.Cfg.ShapeStyleSetting.Value + ": " + (b.V.Length / 3) + " -> "
                    + count + " vertices, " + n + " moved";
                MeadMakeoverPlugin.Log.LogInfo("Mead Makeover: built shape mesh " + key + " (" + LastMeshInfo + ")");
                return e;
            }
            catch (Exception ex)
            {
                // Any failure is logged and null returned, so Update keeps whatever mesh is
                // currently bound.
                MeadMakeoverPlugin.Log.LogWarning("Mead Makeover: could not build the shape mesh: " + ex);
                return null;
            }
        }

        // The refinement depends on the mesh and the layout, not the armor, so it is cached per
        // layout; a new layout replaces the previous one.
        private static Refined GetRefined(BaseData b, int model, int meshId)
        {
            // Keeps at most one refinement per base mesh: the layout key is model plus config
            // version, and any other stored layout is cleared first.
            MeadConfig c = MeadMakeoverPlugin.Cfg;
            string layout = model.ToString(CultureInfo.InvariantCulture) + "|" + c.Version;
            Refined r;
            if (b.Refined.TryGetValue(layout, out r)) return r;
            b.Refined.Clear();
            // Only submesh 0 is refined; the Simple style passes subdivision 0.
            ShapeMeshPlan plan = ShapeRefine.Build(b.V, b.Subs[0], c.Tuning(model),
                c.ShapeStyleSetting.Value == ShapeStyle.Simple ? 0 : c.ShapeSubdivision.Value);
            // Original vertices keep indices 0..n-1; new ones take n..TotalCount-1.
            int n = b.V.Length / 3;
            r = new Refined { Plan = plan };
            // Expand takes a flat array and its component count per vertex: 3 for positions and
            // normals, 1 for influences.
            r.V = ShapeRefine.Expand(b.V, 3, plan, false);
            r.N = ShapeRefine.Expand(b.N, 3, plan, true);
            r.Breast = ShapeRefine.Expand(b.Breast, 1, plan, false);
            r.Butt = ShapeRefine.Expand(b.Butt, 1, plan, false);
            // UV and tangent are expanded onto every new vertex. A new vertex's tangent direction
            // is renormalized and its sign snapped to +1 / -1.
            if (b.Uv != null)
            {
                float[] uv = new float[n * 2];
                // Vector2s are flattened to floats for Expand, then repacked.
                for (int v = 0; v < n; v++) { uv[2 * v] = b.Uv[v].x; uv[2 * v + 1] = b.Uv[v].y; }
                uv = ShapeRefine.Expand(uv, 2, plan, false);
                r.Uv = new Vector2[plan.TotalCount];
                for (int i = 0; i < r.Uv.Length; i++) r.Uv[i] = new Vector2(uv[2 * i], uv[2 * i + 1]);
            }
            if (b.Tan != null)
            {
                float[] t = new float[n * 4];
                for (int v = 0; v < n; v++)
                {
                    t[4 * v] = b.Tan[v].x; t[4 * v + 1] = b.Tan[v].y;
                    t[4 * v + 2] = b.Tan[v].z; t[4 * v + 3] = b.Tan[v].w;
                }
                t = ShapeRefine.Expand(t, 4, plan, false);
                r.Tan = new Vector4[plan.TotalCount];
                for (int i = 0; i < r.Tan.Length; i++)
                {
                    float x = t[4 * i], y = t[4 * i + 1], z = t[4 * i + 2];
                    float len = Mathf.Sqrt(x * x + y * y + z * z);
                    // Only new vertices (i >= n) are renormalized, and only when their length is
                    // above 1e-6; a w of exactly 0 becomes +1.
                    if (i >= n && len > 1e-6f) { x /= len; y /= len; z /= len; }
                    r.Tan[i] = new Vector4(x, y, z, t[4 * i + 3] >= 0f ? 1f : -1f);
                }
            }
            // Original vertices keep their bone weights; each new vertex blends its parents' weights.
            r.Bw = new BoneWeight[plan.TotalCount];
            // Math.Min keeps the copy in bounds even if the weight array is shorter than the
            // vertex count.
            Array.Copy(b.Bw, r.Bw, Math.Min(b.Bw.Length, n));
            // Scratch arrays are reused across the loop instead of allocated per vertex.
            int[] ia = new int[4], ib = new int[4], io = new int[4];
            float[] wa = new float[4], wb = new float[4], wo = new float[4];
            for (int i = 0; i < plan.NewCount; i++)
            {
                // Parents are read from r.Bw, which at this point holds the originals and the new
                // vertices already blended, so a parent index must be below n + i to carry real
                // weights.
                BoneWeight pa = r.Bw[plan.ParentA[i]];
                BoneWeight pb = r.Bw[plan.ParentB[i]];
                ia[0] = pa.boneIndex0; ia[1] = pa.boneIndex1; ia[2] = pa.boneIndex2; ia[3] = pa.boneIndex3;
                wa[0] = pa.weight0; wa[1] = pa.weight1; wa[2] = pa.weight2; wa[3] = pa.weight3;
                ib[0] = pb.boneIndex0; ib[1] = pb.boneIndex1; ib[2] = pb.boneIndex2; ib[3] = pb.boneIndex3;
                wb[0] = pb.weight0; wb[1] = pb.weight1; wb[2] = pb.weight2; wb[3] = pb.weight3;
                BoneBlend.Blend(ia, wa, ib, wb, io, wo);
                r.Bw[n + i] = new BoneWeight
                {
                    boneIndex0 = io[0], boneIndex1 = io[1], boneIndex2 = io[2], boneIndex3 = io[3],
                    weight0 = wo[0], weight1 = wo[1], weight2 = wo[2], weight3 = wo[3]
                };
            }
            // Submesh 0 becomes the refined skin and every other one keeps its triangles verbatim,
            // so the submesh count never changes.
            r.Subs = new List<int[]>();
            List<int> all = new List<int>();
            for (int s = 0; s < b.Subs.Count; s++)
            {
                // Submesh 0 takes the plan's refined skin triangles; other submeshes keep the base
                // triangle arrays.
                int[] tris = s == 0 ? plan.SkinTris : b.Subs[s];
                r.Subs.Add(tris);
                all.AddRange(tris);
            }
            r.AllTris = all.ToArray();
            // Stored under the layout key, so the next build with the same model and version
            // reuses it.
            b.Refined[layout] = r;
            return r;
        }

        // One read per mesh: vertices, normals, per-vertex breast/butt influence and the triangles
        // of every submesh.
        private static BaseData ReadBase(Mesh mesh, SkinnedMeshRenderer smr)
        {
            // Reads vertices, submesh triangles, normals, UVs, tangents, weights and per-vertex
            // breast and butt influence.
            Vector3[] v = mesh.vertices;
            BoneWeight[] bw = mesh.boneWeights;
            BaseData d = new BaseData
            {
                V = new float[v.Length * 3],
                Breast = new float[v.Length],
                Butt = new float[v.Length],
                Subs = new List<int[]>()
            };
            for (int i = 0; i < v.Length; i++) { d.V[i * 3] = v[i].x; d.V[i * 3 + 1] = v[i].y; d.V[i * 3 + 2] = v[i].z; }
            List<int> all = new List<int>();
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                int[] t = mesh.GetTriangles(s);
                d.Subs.Add(t);
                all.AddRange(t);
            }
            // Normals start from the imported ones and are recomputed over all submeshes.
            d.N = new float[v.Length * 3];
            // An all-true mask, the same parameter GetOrBuild fills with moved flags.
            bool[] free = new bool[v.Length];
            for (int i = 0; i < free.Length; i++) free[i] = true;
            Vector3[] nrm = mesh.normals;
            // If the mesh has fewer normals than vertices, the rest start at zero.
            for (int i = 0; i < v.Length && i < nrm.Length; i++)
            {
                d.N[i * 3] = nrm[i].x; d.N[i * 3 + 1] = nrm[i].y; d.N[i * 3 + 2] = nrm[i].z;
            }
            ShapeDeform.RecomputeNormals(d.V, all.ToArray(), d.N, free);
            Vector2[] uv = mesh.uv;
            d.Uv = uv != null && uv.Length == v.Length ? uv : null;
            Vector4[] tg = mesh.tangents;
            d.Tan = tg != null && tg.Length == v.Length ? tg : null;
            // Without matching weights every vertex gets a default BoneWeight: bone 0 at weight 0.
            d.Bw = bw != null && bw.Length == v.Length ? bw : new BoneWeight[v.Length];
            Transform[] bones = smr.bones;
            HashSet<int> breastIdx = Indices(bones, BreastBones), buttIdx = Indices(bones, ButtBones);
            // Each vertex's influence is its summed weight on the listed bones.
            for (int i = 0; i < bw.Length && i < v.Length; i++)
            {
                d.Breast[i] = Share(bw[i], breastIdx);
                d.Butt[i] = Share(bw[i], buttIdx);
            }
            return d;
        }

        /// <summary>
        /// Collects positions in smr.bones whose name exactly matches a listed name; these
        /// positions are the boneIndex values stored in BoneWeight.
        /// </summary>
        private static HashSet<int> Indices(Transform[] bones, string[] names)
        {
            HashSet<int> s = new HashSet<int>();
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] != null && Array.IndexOf(names, bones[i].name) >= 0) s.Add(i);
            return s;
        }

        /// <summary>
        /// Example: weights 0.6 Spine1, 0.3 Hips, 0.1 LeftUpLeg give 0.6 breast and 0.4 butt; Spine
        /// counts toward both sets, and the sum is clamped to 0..1.
        /// </summary>
        private static float Share(BoneWeight w, HashSet<int> set)
        {
            float s = 0f;
            if (set.Contains(w.boneIndex0)) s += w.weight0;
            if (set.Contains(w.boneIndex1)) s += w.weight1;
            if (set.Contains(w.boneIndex2)) s += w.weight2;
            if (set.Contains(w.boneIndex3)) s += w.weight3;
            return Mathf.Clamp01(s);
        }

        /// <summary>
        /// Runs after each bind and is a no-op while the cache holds twelve entries or fewer.
        /// </summary>
        private static void Trim()
        {
            if (Cache.Count <= MaxEntries) return;
            // Evict the oldest unreferenced meshes first; never one that is still in use.
            var old = new List<KeyValuePair<string, Entry>>();
            foreach (var kv in Cache) if (kv.Value.Refs <= 0) old.Add(kv);
            // Ascending Used stamps put the oldest entries first.
            old.Sort((a, c) => a.Value.Used.CompareTo(c.Value.Used));
            foreach (var kv in old)
            {
                // Eviction stops at the limit; if too few entries are unreferenced, the cache
                // stays above twelve.
                if (Cache.Count <= MaxEntries) return;
                if (kv.Value.Mesh != null) UnityEngine.Object.Destroy(kv.Value.Mesh);
                Cache.Remove(kv.Key);
            }
        }
    }
}

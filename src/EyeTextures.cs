using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cylavia.MeadMakeover
{
    /// <summary>
    /// Per-player eye and tattoo textures.
    ///
    /// The game's body texture is one shared texture per body model, so an overlay has to
    /// live in a copy of that texture, one per (model + look). Copies are baked once, cached,
    /// and handed out by reference count; unreferenced entries are destroyed, oldest first,
    /// once the cache grows past its limit.
    /// </summary>
    internal static class EyeTextures
    {
        /// <summary>
        /// Shader property ids are resolved once, so per-frame material calls skip the string
        /// lookup.
        /// </summary>
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");
        private static readonly int SkinColor = Shader.PropertyToID("_SkinColor");
        private sealed class Entry
        {
            public Texture2D Tex;
            public int Refs;
            public long Used;
        }
        /// <summary>
        /// Keys are built from numbers and hex strings, so ordinal comparison is enough and avoids
        /// culture rules.
        /// </summary>
        private static readonly Dictionary<string, Entry> Cache = new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by the source texture's instance id: one pristine pixel read per body model
        /// texture, shared by every bake of that model.
        /// </summary>
        private static readonly Dictionary<int, Color32[]> BasePixels = new Dictionary<int, Color32[]>();
        /// <summary>
        /// Monotonic use counter; Trim evicts the lowest Used value first, so larger means more
        /// recently handed out.
        /// </summary>
        private static long _clock;
        private static bool _warnedOnce;
        /// <summary>
        /// Soft limit only: Trim never destroys an entry that still has references, so the cache
        /// can exceed this.
        /// </summary>
        private const int MaxEntries = 24;
        public const float CheckIntervalSeconds = 0.25f;

        public static int CachedTextures { get { return Cache.Count; } }

        /// <summary>Make the player's body render with this driver's eye colour baked in.</summary>
        public static void Update(PlayerBodyDriver d, EyeColor? eyes, TattooChoice tattoo)
        {
            Player player = d.Player;
            if (player == null) return;
            VisEquipment vis = player.GetComponent<VisEquipment>();
            if (vis == null || vis.m_bodyModel == null || vis.m_models == null) return;
            Material mat;
            try
            {
                Material[] mats = vis.m_bodyModel.materials; // instance array; touching it is the documented way
                if (mats == null || mats.Length == 0) return;
                mat = mats[0];
            }
            catch { return; }
            if (mat == null || !mat.HasProperty(MainTex)) return;

            Texture cur = mat.GetTexture(MainTex);
            // Our slot holds our bake only if the material still shows the exact texture we
            // assigned; if anything else replaced it, we treat the slot as not ours.
            bool ownSlot = d.EyeTexInUse != null && cur == d.EyeTexInUse; // we own this slot right now
            // When we own the slot, the texture is our copy and matches no base, so the model
            // index has to come from what we stored at bake time.
            int model = ownSlot ? d.EyeModel : IndexOfBase(vis, cur);

            bool anyOverlay = eyes.HasValue || !tattoo.IsNone;
            if (!anyOverlay)
            {
                // Nothing enabled: hand back the base of the model our slot currently holds.
                if (ownSlot && model >= 0) mat.SetTexture(MainTex, vis.m_models[model].m_baseMaterial.GetTexture(MainTex));
                Release(d);
                return;
            }
            if (model < 0)
            {
                // Unknown texture (another mod replaced it): hands off rather than guess.
                if (!_warnedOnce)
                {
                    _warnedOnce = true;
                    MeadMakeoverPlugin.Log.LogInfo("Mead Makeover: the body texture is not one of the game's own (another mod replaced it?); eye colour skipped for this player");
                }
                return;
            }
            Texture baseTex = vis.m_models[model].m_baseMaterial.GetTexture(MainTex);
            // The painters assume a 256x256 body layout; any other size is left unchanged rather
            // than painted at the wrong spots.
            if (baseTex == null || baseTex.width != 256 || baseTex.height != 256) return; // not the known layout

            Color skin = Color.white;
            if (mat.HasProperty(SkinColor)) skin = mat.GetColor(SkinColor);
            // Quantise the skin tint (~32 levels) into the bake key so near-identical tints
            // share one bake.
            string key = model + "|" + (eyes.HasValue ? eyes.Value.Hex() : "-") + "|" + tattoo + "|" + Q(skin.r) + "." + Q(skin.g) + "." + Q(skin.b)
                + "|" + MeadMakeoverPlugin.Cfg.Version;

            // Bake (or reuse) before touching the player's current slot; Trim evicts unused
            // entries afterwards.
            Entry onto;
            // Same key, same model and our texture still in the slot: nothing to do, and no extra
            // reference is taken.
            if (ownSlot && d.EyeKeyInUse == key && model == d.EyeModel) return; // already this
            // If the bake fails we return before Release, so the player keeps the texture and
            // reference they already had.
            onto = GetOrBake(key, model, baseTex, eyes, tattoo, skin);
            if (onto == null) return;              // keep the current state if we cannot bake

            // Swap the texture first, then drop the old reference; Trim runs only after the new
            // reference is counted, so it cannot evict the entry just assigned.
            mat.SetTexture(MainTex, onto.Tex);     // instance render only; shared assets untouched
            Release(d);
            onto.Refs++;
            onto.Used = ++_clock;
            d.EyeTexInUse = onto.Tex;
            d.EyeKeyInUse = key;
            d.EyeModel = model;
            Trim();
        }

        /// <summary>This player's eye overlay is going away: hand the cache slot back and
        /// forget the baked texture.</summary>
        public static void Release(PlayerBodyDriver d)
        {
            Entry e;
            // Refs never goes below zero, even when Release is called twice or the entry has
            // already been evicted.
            if (d.EyeKeyInUse != null && Cache.TryGetValue(d.EyeKeyInUse, out e) && e.Refs > 0) e.Refs--;
            d.EyeTexInUse = null;
            d.EyeKeyInUse = null;
            d.EyeModel = -1;
        }

        /// <summary>Destroy every cached texture and drop the pristine pixel cache.</summary>
        public static void Clear()
        {
            foreach (Entry e in Cache.Values)
            {
                // Destroying while the textures may still be on a material makes those materials
                // lose their texture; the caller has to reassign afterwards.
                if (e.Tex != null) UnityEngine.Object.Destroy(e.Tex);
            }
            Cache.Clear();
            BasePixels.Clear();
        }

        private static int Q(float v)
        {
            return Mathf.Clamp(Mathf.RoundToInt(v * 32f), 0, 32);
        }

        /// <summary>Which of the game's own body models currently owns this instance texture.</summary>
        private static int IndexOfBase(VisEquipment vis, Texture cur)
        {
            if (cur == null) return -1;
            for (int i = 0; i < vis.m_models.Length; i++)
            {
                VisEquipment.PlayerModel pm = vis.m_models[i];
                if (pm == null || pm.m_baseMaterial == null) continue;
                if (pm.m_baseMaterial.GetTexture(MainTex) == cur) return i;
            }
            return -1;
        }

        private static Entry GetOrBake(string key, int model, Texture src, EyeColor? color, TattooChoice tattoo, Color skin)
        {
            Entry found;
            // An entry whose texture was destroyed outside Trim is rebaked and takes the same key.
            if (Cache.TryGetValue(key, out found) && found.Tex != null) return found;
            try
            {
                Color32[] pixels;
                int srcId = src.GetInstanceID();
                if (!BasePixels.TryGetValue(srcId, out pixels))
                {
                    pixels = ReadBase(src);
                    // The pristine copy is only read and never painted; each bake paints its own
                    // rgba buffer.
                    BasePixels[srcId] = pixels; // pristine and immutable: cached per shape texture only
                }
                int w = src.width, h = src.height;
                // Assumes ReadBase returned exactly width*height pixels, four bytes each.
                byte[] rgba = new byte[w * h * 4];
                for (int i = 0; i < pixels.Length; i++)
                {
                    rgba[i * 4] = pixels[i].r;
                    rgba[i * 4 + 1] = pixels[i].g;
                    rgba[i * 4 + 2] = pixels[i].b;
                    rgba[i * 4 + 3] = pixels[i].a;
                }
                // Per-SHAPE geometry: the COPY gets this model's own tattoo region (the
                // shared base instance is never touched - no cross-shape bleed)
                if (!tattoo.IsNone) TattooPainter.Paint(rgba, w, h, model, tattoo, skin.r, skin.g, skin.b, true);
                if (color.HasValue) EyePainter.RecolorIris(rgba, w, h, color.Value, skin.r, skin.g, skin.b, true);
                Color32[] outPixels = new Color32[w * h];
                for (int i = 0; i < outPixels.Length; i++) outPixels[i] = new Color32(rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2], rgba[i * 4 + 3]);

                // Mipmaps on and linear off, so the copy samples like an sRGB body texture.
                Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, true, false);
                tex.name = "MeadMakeover_Skin_" + model + "_" + (color.HasValue ? color.Value.Hex() : "noeyes") + "_t" + tattoo;
                tex.filterMode = src.filterMode;
                tex.wrapMode = src.wrapMode;
                tex.anisoLevel = src.anisoLevel;
                tex.SetPixels32(outPixels);
                // The second argument makes the texture non-readable and frees its CPU copy; the
                // bake cannot be read back later.
                tex.Apply(true, true);

                Entry entry = new Entry { Tex = tex, Used = ++_clock };
                Cache[key] = entry;
                return entry;
            }
            catch (Exception e)
            {
                MeadMakeoverPlugin.Log.LogWarning("Mead Makeover: could not bake the eye texture: " + e.Message);
                return null;
            }
        }

        /// <summary>GetPixels32 needs a readable texture; the body instance is not, so pull it
        /// off the GPU into a scratch RenderTexture. Both are one-time costs per shape.</summary>
        private static Color32[] ReadBase(Texture src)
        {
            RenderTexture rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The active render target is global state; it is restored in finally even when Blit
            // or ReadPixels throws.
            RenderTexture prev = RenderTexture.active;
            try
            {
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                Texture2D tmp = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false, false);
                // ReadPixels copies from RenderTexture.active, so it must be set to rt before this
                // call.
                tmp.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0, false);
                Color32[] pixels = tmp.GetPixels32();
                UnityEngine.Object.Destroy(tmp);
                return pixels;
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        /// <summary>Unreferenced entries go first, oldest-used first. If too many entries are
        /// genuinely in use, the cache grows rather than cut a player's colour out from under
        /// them.</summary>
        private static void Trim()
        {
            if (Cache.Count <= MaxEntries) return;
            List<KeyValuePair<string, Entry>> free = new List<KeyValuePair<string, Entry>>();
            foreach (KeyValuePair<string, Entry> e in Cache) if (e.Value.Refs <= 0) free.Add(e);
            // Oldest use first; entries still referenced are never collected here.
            free.Sort((a, b) => a.Value.Used.CompareTo(b.Value.Used));
            foreach (KeyValuePair<string, Entry> e in free)
            {
                if (Cache.Count <= MaxEntries) break;
                if (e.Value.Tex != null) UnityEngine.Object.Destroy(e.Value.Tex);
                Cache.Remove(e.Key);
            }
        }
    }
}

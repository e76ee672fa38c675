using System;
using System.Collections.Generic;

namespace Cylavia.MeadMakeover
{
    // Resolves each engaged player's appearance exactly once per distinct (customData + ZDO)
    // inputs, then serves the plan. The drive loop runs every frame on every client, so
    // re-parsing and recomputing bodies here would dominate. Value-change invalidates the
    // cached entry: two different bodies still reconcile to their own state on the next frame.
    public sealed class RemoteAppearanceCache<TKey>
    {
        private sealed class Entry
        {
            public string Body, Eyes, Tattoo, Shape;
            public BodyExposure Exposure;
            public bool EyesEnabled;
            public bool TattooEnabled;
            public bool ShapeEnabled;
            public ResolvedAppearance Resolved;
        }

        private readonly Dictionary<TKey, Entry> _entries = new Dictionary<TKey, Entry>();
        private readonly BodyOptions _options;

        public RemoteAppearanceCache(BodyOptions options)
        {
            // A null options argument falls back to defaults, so Compute never receives null.
            _options = options ?? new BodyOptions();
        }

        public int Count { get { return _entries.Count; } }

        /// <summary>
        /// Shorter overloads pass null tattoo and shape with their switches off, so those axes
        /// resolve as absent.
        /// </summary>
        public ResolvedAppearance Resolve(TKey key, string body, string eyes,
                                          BodyExposure exposure, bool eyesEnabled, out bool changed)
        { return Resolve(key, body, eyes, null, null, exposure, eyesEnabled, false, false, out changed); }

        public ResolvedAppearance Resolve(TKey key, string body, string eyes, string tattoo,
                                          BodyExposure exposure, bool eyesEnabled, bool tattooEnabled, out bool changed)
        { return Resolve(key, body, eyes, tattoo, null, exposure, eyesEnabled, tattooEnabled, false, out changed); }

        public ResolvedAppearance Resolve(TKey key, string body, string eyes, string tattoo, string shape,
                                          BodyExposure exposure, bool eyesEnabled, bool tattooEnabled, bool shapeEnabled, out bool changed)
        {
            // Null inputs are normalised to empty strings before comparison and storage, so a null
            // and an empty value hit the same cached entry rather than forcing a re-resolve.
            body = body ?? ""; eyes = eyes ?? ""; tattoo = tattoo ?? ""; shape = shape ?? "";
            Entry e;
            // A hit requires every input to match ordinally, including the three switches and the
            // exposure; any single difference rebuilds the whole entry and reports changed.
            if (_entries.TryGetValue(key, out e)
                && e.Exposure == exposure && e.EyesEnabled == eyesEnabled
                && e.TattooEnabled == tattooEnabled && e.ShapeEnabled == shapeEnabled
                && string.Equals(e.Body, body, StringComparison.Ordinal)
                && string.Equals(e.Eyes, eyes, StringComparison.Ordinal)
                && string.Equals(e.Tattoo, tattoo, StringComparison.Ordinal)
                && string.Equals(e.Shape, shape, StringComparison.Ordinal))
            {
                changed = false;
                return e.Resolved;
            }

            // Resolution runs only on a miss; the result replaces any older entry for the key, so
            // one key never holds more than one cached plan.
            AppearanceState state = AppearanceStore.FromStrings(body, eyes, tattoo, shape, exposure, eyesEnabled, tattooEnabled, shapeEnabled);
            ResolvedAppearance resolved = new ResolvedAppearance
            {
                State = state,
                Plan = state.Body.IsNeutral ? null : BodyCompose.Compute(state.Body, _options)
            };
            _entries[key] = new Entry
            {
                Body = body, Eyes = eyes, Tattoo = tattoo, Shape = shape,
                Exposure = exposure, EyesEnabled = eyesEnabled, TattooEnabled = tattooEnabled, ShapeEnabled = shapeEnabled,
                Resolved = resolved
            };
            changed = true;
            return resolved;
        }

        // A removed/despawned player must not keep its cached mutation. Exposed (not
        // private) so interest loss and destruction can drop the entry immediately.
        public void Remove(TKey key) { _entries.Remove(key); }

        // Drops entries for keys the caller reports as gone (destroyed or out of
        // interest). Prevents a drive loop from accumulating cached driver state.
        public int Prune(Func<TKey, bool> isAlive)
        {
            // Keys are collected first and removed afterwards, because removing from the
            // dictionary while enumerating its keys would throw.
            List<TKey> dead = null;
            foreach (TKey k in _entries.Keys)
            {
                if (!isAlive(k))
                {
                    if (dead == null) dead = new List<TKey>();
                    dead.Add(k);
                }
            }
            // Returns 0 without allocating when every key is still alive.
            if (dead == null) return 0;
            foreach (TKey k in dead) _entries.Remove(k);
            return dead.Count;
        }
    }
}

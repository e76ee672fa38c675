/*
 * Defines the immutable appearance value and the code that moves it to and from a string
 * dictionary. AppearanceState copies itself through its With methods and compares by value over
 * body, eyes, tattoo and shape. AppearanceStore has Read, FromStrings and Write overloads for
 * growing channel sets: body and eyes, then tattoo, then shape. Each wider Write first calls the
 * narrower one and then writes its own key. Channels whose flag is off read as null or None, and
 * Put removes a key when the value to store is empty. AppearanceValidator parses the raw strings
 * strictly and returns AppearanceFinding records with shortened values.
 */
using System;
using System.Collections.Generic;

namespace Cylavia.MeadMakeover
{
    /// <summary>
    /// Immutable, pure value object: the complete visible-appearance fact set for one
    /// character, independent of any save path or UI.
    ///
    /// Eyes are modelled as OPTIONAL: null means "vanilla, no persisted channel" and is
    /// deliberately a different state from "explicit custom eyes" even when a custom
    /// colour would look identical.
    /// </summary>
    public sealed class AppearanceState : IEquatable<AppearanceState>
    {
        /// <summary>
        /// Uses the two-argument constructor, so tattoo and shape become None through the
        /// constructor chain.
        /// </summary>
        public static readonly AppearanceState Neutral = new AppearanceState(
            BodyValues.Neutral, (EyeColor?)null);

        public readonly BodyValues Body;
        public readonly EyeColor? Eyes;
        // Carved body tattoo. TattooChoice is non-nullable: None is the neutral state.
        public readonly TattooChoice Tattoo;
        // Body proportion: breast size + butt size. ShapeChoice.None is the neutral state.
        public readonly ShapeChoice Shape;

        public AppearanceState(BodyValues body, EyeColor? eyes)
            : this(body, eyes, TattooChoice.None)
        {
        }

        public AppearanceState(BodyValues body, EyeColor? eyes, TattooChoice tattoo)
            : this(body, eyes, tattoo, ShapeChoice.None)
        {
        }

        public AppearanceState(BodyValues body, EyeColor? eyes, TattooChoice tattoo, ShapeChoice shape)
        {
            // A null body becomes the neutral body, so Body is never null and Equals and
            // GetHashCode can call it without checks.
            Body = body ?? BodyValues.Neutral;
            Eyes = eyes;
            Tattoo = tattoo;
            Shape = shape;
        }

        /// <summary>
        /// Neutral means all four channels at their neutral state; a set eye colour alone makes the
        /// state non-neutral.
        /// </summary>
        public bool IsNeutral { get { return Body.IsNeutral && !Eyes.HasValue && Tattoo.IsNone && Shape.IsNone; } }

        /// <summary>
        /// Each With method builds a new instance and leaves this one unchanged.
        /// </summary>
        public AppearanceState WithBody(BodyValues b) { return new AppearanceState(b, Eyes, Tattoo, Shape); }
        public AppearanceState WithEyes(EyeColor? e) { return new AppearanceState(Body, e, Tattoo, Shape); }
        public AppearanceState WithTattoo(TattooChoice t) { return new AppearanceState(Body, Eyes, t, Shape); }
        public AppearanceState WithShape(ShapeChoice sh) { return new AppearanceState(Body, Eyes, Tattoo, sh); }

        public bool Equals(AppearanceState o)
        {
            // A null argument is never equal. Nullable Equals counts two missing eye colours as
            // equal and never matches a set colour against a missing one.
            if (o == null) return false;
            return Body.Equals(o.Body) && Eyes.Equals(o.Eyes) && Tattoo.Equals(o.Tattoo) && Shape.Equals(o.Shape);
        }

        public override bool Equals(object obj) { return Equals(obj as AppearanceState); }

        public override int GetHashCode()
        {
            unchecked
            {
                // Missing eyes add 0 and a set colour adds its hash plus 1, so a custom colour
                // whose hash is 0 still hashes apart from vanilla eyes.
                int h = (Body.GetHashCode() * 31) + (Eyes.HasValue ? Eyes.Value.GetHashCode() + 1 : 0);
                return (h * 31 + Tattoo.GetHashCode()) * 31 + Shape.GetHashCode();
            }
        }

        public override string ToString()
        {
            // Missing eyes print as "vanilla" rather than as a hex colour.
            return "body=" + Body + " eyes=" + (Eyes.HasValue ? Eyes.Value.Hex() : "vanilla")
                 + " tattoo=" + Tattoo + " shape=" + Shape;
        }
    }

    /// <summary>
    /// Reads and writes the save channels of the state (body, eyes, tattoo, shape).
    /// Service ownership is never filtered here.
    /// </summary>
    public static class AppearanceStore
    {
        /// <summary>Tolerant read path, parsed against the current exposure/eyes facts.</summary>
        public static AppearanceState Read(IDictionary<string, string> customData,
            BodyExposure exposure, bool eyesEnabled)
        {
            // A null dictionary reads as Neutral. This overload never reads the tattoo or shape
            // keys, so both stay None.
            if (customData == null) return AppearanceState.Neutral;
            string rb, re;
            // A missing key leaves the string null, and it is passed to the codec as is.
            customData.TryGetValue(AppearanceKeys.BodyCustomDataKey, out rb);
            customData.TryGetValue(AppearanceKeys.EyesCustomDataKey, out re);
            return FromStrings(rb, re, exposure, eyesEnabled);
        }

        public static AppearanceState FromStrings(string body, string eyes,
            BodyExposure exposure, bool eyesEnabled)
        {
            var b = BodyCodec.ParseForRender(body, exposure);
            // With eyes disabled any stored eye value is ignored and reads as null.
            EyeColor? e = eyesEnabled ? EyeCodec.ParseForRender(eyes) : (EyeColor?)null;
            return new AppearanceState(b, e);
        }

        /// <summary>Tolerant read incl. the tattoo channel. A disabled tattoo flag reads as neutral (None) even with a persisted value.</summary>
        public static AppearanceState Read(IDictionary<string, string> customData,
            BodyExposure exposure, bool eyesEnabled, bool tattooEnabled)
        {
            // A null dictionary again gives Neutral; shape is not read here and stays None.
            if (customData == null) return AppearanceState.Neutral;
            string rb, re, rt;
            customData.TryGetValue(AppearanceKeys.BodyCustomDataKey, out rb);
            customData.TryGetValue(AppearanceKeys.EyesCustomDataKey, out re);
            customData.TryGetValue(AppearanceKeys.TattooCustomDataKey, out rt);
            return FromStrings(rb, re, rt, exposure, eyesEnabled, tattooEnabled);
        }

        public static AppearanceState FromStrings(string body, string eyes, string tattoo,
            BodyExposure exposure, bool eyesEnabled, bool tattooEnabled)
        {
            var b = BodyCodec.ParseForRender(body, exposure);
            EyeColor? e = eyesEnabled ? EyeCodec.ParseForRender(eyes) : (EyeColor?)null;
            // With tattoos disabled a persisted tattoo reads as None.
            TattooChoice t = tattooEnabled ? TattooCodec.ParseForRender(tattoo) : TattooChoice.None;
            return new AppearanceState(b, e, t);
        }

        /// <summary>Tattoo channel value (empty when the tattoo flag is off: never persist it).</summary>
        public static string TattooString(AppearanceState s, bool tattooEnabled)
        {
            if (!tattooEnabled) return string.Empty;
            // A null from the serializer becomes empty, which Put treats as removing the key.
            return TattooCodec.Serialize(s.Tattoo) ?? string.Empty;
        }

        public static void Write(IDictionary<string, string> customData, AppearanceState s,
            BodyExposure exposure, bool eyesEnabled, bool tattooEnabled)
        {
            // Body and eyes are written first. When the tattoo flag is off, the tattoo key is
            // neither written nor removed, so any stored value stays in the dictionary.
            Write(customData, s, exposure, eyesEnabled);
            if (tattooEnabled)
                Put(customData, AppearanceKeys.TattooCustomDataKey, TattooString(s, true));
        }

        public static AppearanceState Read(IDictionary<string, string> customData,
            BodyExposure exposure, bool eyesEnabled, bool tattooEnabled, bool shapeEnabled)
        {
            // The widest read: all four keys, each gated by its own flag except body, which is
            // always parsed against the exposure.
            if (customData == null) return AppearanceState.Neutral;
            string rb, re, rt, rsh;
            customData.TryGetValue(AppearanceKeys.BodyCustomDataKey, out rb);
            customData.TryGetValue(AppearanceKeys.EyesCustomDataKey, out re);
            customData.TryGetValue(AppearanceKeys.TattooCustomDataKey, out rt);
            customData.TryGetValue(AppearanceKeys.ShapeCustomDataKey, out rsh);
            return FromStrings(rb, re, rt, rsh, exposure, eyesEnabled, tattooEnabled, shapeEnabled);
        }

        public static AppearanceState FromStrings(string body, string eyes, string tattoo, string shape,
            BodyExposure exposure, bool eyesEnabled, bool tattooEnabled, bool shapeEnabled)
        {
            var b = BodyCodec.ParseForRender(body, exposure);
            EyeColor? e = eyesEnabled ? EyeCodec.ParseForRender(eyes) : (EyeColor?)null;
            TattooChoice t = tattooEnabled ? TattooCodec.ParseForRender(tattoo) : TattooChoice.None;
            ShapeChoice sh = shapeEnabled ? ShapeCodec.ParseForRender(shape) : ShapeChoice.None;
            return new AppearanceState(b, e, t, sh);
        }

        /// <summary>Shape channel value (empty when the shape flag is off: never persist it).</summary>
        public static string ShapeString(AppearanceState s, bool shapeEnabled)
        {
            if (!shapeEnabled) return string.Empty;
            // Shape is clamped before it is serialized, so a stored shape value is always within
            // ShapeLimits.
            return ShapeCodec.Serialize(s.Shape.Clamped()) ?? string.Empty;
        }

        public static void Write(IDictionary<string, string> customData, AppearanceState s,
            BodyExposure exposure, bool eyesEnabled, bool tattooEnabled, bool shapeEnabled)
        {
            // Chains through the tattoo overload, which chains to the body and eyes one. Shape is
            // only touched when its flag is on, like tattoo.
            Write(customData, s, exposure, eyesEnabled, tattooEnabled);
            if (shapeEnabled)
                Put(customData, AppearanceKeys.ShapeCustomDataKey, ShapeString(s, true));
        }

        /// <summary>The exact body channel value for a contained state (no filtering).</summary>
        public static string BodyString(AppearanceState s, BodyExposure exposure)
        {
            // Any limiting to the exposure happens inside BodyCodec.Serialize; this method filters
            // nothing, and a null result becomes empty.
            return BodyCodec.Serialize(s.Body, exposure) ?? string.Empty;
        }

        public static string EyesString(AppearanceState s, bool eyesEnabled)
        {
            if (!eyesEnabled) return string.Empty; // eyes off => remove stale eye data
            return EyeCodec.Serialize(s.Eyes) ?? string.Empty;
        }

        /// <summary>
        /// Writes the body and eye channels onto a custom-data dictionary, containing the
        /// state to (exposure, eyesEnabled). An empty value removes the channel.
        /// </summary>
        public static void Write(IDictionary<string, string> customData, AppearanceState s,
            BodyExposure exposure, bool eyesEnabled)
        {
            // Unlike Read, which answers a null dictionary with Neutral, writing into null throws.
            if (customData == null) throw new ArgumentNullException("customData");
            Put(customData, AppearanceKeys.BodyCustomDataKey, BodyString(s, exposure));
            Put(customData, AppearanceKeys.EyesCustomDataKey, EyesString(s, eyesEnabled));
        }

        private static void Put(IDictionary<string, string> d, string key, string value)
        {
            // Null and empty both remove the key, so a neutral or disabled channel leaves no entry
            // rather than an empty one.
            if (string.IsNullOrEmpty(value)) d.Remove(key);
            else d[key] = value;
        }
    }

    /// <summary>Read-only diagnostic finding.</summary>
    public sealed class AppearanceFinding
    {
        /// <summary>
        /// A short code such as "A.BodyMalformed".
        /// </summary>
        public string Code;
        public string Detail;
        public AppearanceFinding(string code, string detail) { Code = code; Detail = detail; }
        public override string ToString() { return Code + ": " + Detail; }
    }

    /// <summary>
    /// Pure offline checks over raw channel strings. Never writes.
    /// </summary>
    public static class AppearanceValidator
    {
        /// <summary>
        /// Findings over a raw custom-data map. Only the modelled channels are
        /// inspected; every other key is ignored.
        /// </summary>
        public static List<AppearanceFinding> Check(IEnumerable<KeyValuePair<string, string>> customData)
        {
            var findings = new List<AppearanceFinding>();
            // A null map gives an empty list, not null.
            if (customData == null) return findings;
            foreach (var kv in customData)
            {
                // Keys are matched with ordinal string equality; keys that match none of the four
                // channels produce no finding.
                if (kv.Key == AppearanceKeys.BodyCustomDataKey)
                {
                    var parsed = BodyCodec.ParseStrict(kv.Value);
                    // Body reports Malformed and OutOfRange under separate codes; any other status
                    // is accepted.
                    if (parsed.Status == CodecStatus.Malformed)
                        findings.Add(new AppearanceFinding("A.BodyMalformed", Clip(kv.Value)));
                    else if (parsed.Status == CodecStatus.OutOfRange)
                        findings.Add(new AppearanceFinding("A.BodyOutOfRange", Clip(kv.Value)));
                }
                else if (kv.Key == AppearanceKeys.EyesCustomDataKey)
                {
                    EyeColor unused;
                    // Eyes report only Malformed; other statuses pass.
                    if (EyeCodec.TryParse(kv.Value, out unused) == CodecStatus.Malformed)
                        findings.Add(new AppearanceFinding("A.EyesMalformed", Clip(kv.Value)));
                }
                else if (kv.Key == AppearanceKeys.TattooCustomDataKey)
                {
                    TattooChoice unused;
                    var st = TattooCodec.TryParse(kv.Value, out unused);
                    // Tattoo folds Malformed and OutOfRange into a single Invalid code.
                    if (st == CodecStatus.Malformed || st == CodecStatus.OutOfRange)
                        findings.Add(new AppearanceFinding("A.TattooInvalid", Clip(kv.Value)));
                }
                else if (kv.Key == AppearanceKeys.ShapeCustomDataKey)
                {
                    ShapeChoice unused;
                    var st = ShapeCodec.TryParse(kv.Value, out unused);
                    // Shape follows the same rule as tattoo.
                    if (st == CodecStatus.Malformed || st == CodecStatus.OutOfRange)
                        findings.Add(new AppearanceFinding("A.ShapeInvalid", Clip(kv.Value)));
                }
            }
            return findings;
        }

        private static string Clip(string s)
        {
            if (s == null) return "";
            // Values longer than 80 characters are cut: a 100-character value becomes its first 80
            // characters plus "...", 83 in all.
            return s.Length <= 80 ? s : s.Substring(0, 80) + "...";
        }
    }
}

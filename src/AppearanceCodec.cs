/*
 * Declares the shared names and shapes for stored appearance data: keys for body, eyes, tattoo and
 * shape, twelve body slots, and a body parse result.
 */
namespace Cylavia.MeadMakeover;

public static class AppearanceKeys
{
    /// <summary>
    /// Each custom-data key ends in a version suffix, but the ZDO field names below carry none.
    /// </summary>
    public const string BodyCustomDataKey = "cylavia.body.v1";
    public const string EyesCustomDataKey = "cylavia.eyes.v1";
    public const string TattooCustomDataKey = "cylavia.tattoo.v1";
    public const string ShapeCustomDataKey = "cylavia.shape.v1";
    public const string TattooZdoField = "cylavia.tattoo";
    public const string ShapeZdoField = "cylavia.shape";
    public const string BodyZdoField = "cylavia.body";
    public const string EyesZdoField = "cylavia.eyes";
}

/// <summary>
/// The implicit numbering runs from Height at 0 to LegLength at 11.
/// </summary>
public enum BodySlot
{
    Height,
    ChestWidth,
    ChestDepth,
    WaistWidth,
    WaistDepth,
    HipsWidth,
    HipsDepth,
    ThighThickness,
    ShoulderWidth,
    UpperArm,
    CalfThickness,
    LegLength
}

public struct BodyParseResult
{
    /// <summary>
    /// A default-initialized result reads as Absent, because that is CodecStatus's zero member.
    /// </summary>
    public CodecStatus Status;
    public BodyValues Values;
}

/*
 * Small enums that select the shape style and how strictly ranges apply.
 */
namespace Cylavia.MeadMakeover;

public enum ShapeStyle { Simple, Refined }
public enum RangeMode { Recommended, Custom, Unrestricted }

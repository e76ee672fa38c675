/*
 * Enumerations describing a customization session: its mode, the appearance categories a service
 * covers, and its lifecycle state.
 */
using System;

namespace Cylavia.MeadMakeover;

public enum CustomizationMode
{
    Creator,
    Service,
    UnlimitedBarber
}

/// <summary>
/// Scopes combine bitwise: Both is 3 (Body 1 | Eyes 2), and All is 15, which adds Tattoo 4 and
/// Shape 8.
/// </summary>
[Flags]
public enum ServiceScope
{
    None = 0,
    Body = 1 << 0,
    Eyes = 1 << 1,
    Both = Body | Eyes,
    Tattoo = 1 << 2,
    Shape = 1 << 3,
    All = Body | Eyes | Tattoo | Shape
}

public enum SessionState
{
    Open,
    Committed,
    Cancelled,
    Expired,
    Refused
}

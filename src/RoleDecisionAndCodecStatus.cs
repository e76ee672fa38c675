/*
 * Holds a per-role decision on visuals, UI and ZDO publishing, plus the codec outcome codes.
 */
namespace Cylavia.MeadMakeover;

public struct RoleDecision
{
    public bool RunVisuals;
    public bool ShowUi;
    public bool PublishZdo;
    public string Reason;
}

public enum CodecStatus
{
    Absent,
    Ok,
    UnknownVersion,
    Malformed,
    OutOfRange
}

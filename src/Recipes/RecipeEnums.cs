/*
 * Declares small enums and gives each member an explicit number, so reordering members leaves each
 * member's numeric value unchanged; the members called None or Off sit at zero, the default value.
 */
namespace Recipes;

public enum ToggleState
{
    Disabled = 0,
    Enabled = 1
}

/// <summary>
/// This enum is internal, so unlike most enums here it cannot appear in this assembly's public
/// signatures.
/// </summary>
internal enum KeyKind
{
    None = 0,
    Alpha = 1,
    Beta = 2,
    Gamma = 3,
    Delta = 4
}

public enum ItemFlag
{
    Off = 0,
    On = 1
}

public enum Priority
{
    Low = 0,
    Medium = 1,
    High = 2,
    Critical = 3
}

internal enum ViewMode
{
    Compact = 0,
    Normal = 1,
    Expanded = 2
}

public enum Stage
{
    None = 0,
    First = 1,
    Second = 2,
    Third = 3,
    Fourth = 4
}

public enum Phase
{
    None = 0,
    Start = 1,
    Middle = 2,
    Finish = 3,
    Paused = 4,
    Cancelled = 5
}

public enum Alignment
{
    Left = 0,
    Center = 1,
    Right = 2
}

public enum Direction
{
    North = 0,
    East = 1,
    South = 2
}

public enum ConnectionState
{
    Offline = 0,
    Connecting = 1,
    Online = 2
}

public enum Visibility2
{
    Hidden = 0,
    Shown = 1
}

public enum Severity
{
    Info = 0,
    Warning = 1,
    Error = 2
}

namespace Alrara.Display.Protocol;

// Aliases share a value with the wire name; ToString() gives the first declared name, so the wire
// name comes first.

public enum DisplayMode { Extend, Mirror }

/// <summary>Sent lower-case in display.state ("live").</summary>
public enum DisplayStatus { Starting, Live, Error, Stopped, Running = Live }

/// <summary>Where the tablet sits next to the PC. The window draws "Below" as the tablet above the
/// PC, so Below is the same side as Above.</summary>
public enum DisplaySide { Right, Left, Above, RightOf = Right, LeftOf = Left, Below = Above }

public enum DisplayQuality { Balanced, Sharp }

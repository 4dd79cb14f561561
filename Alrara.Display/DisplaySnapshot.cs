/*
 * Positional record with value equality that bundles a display peer's identity, transport, status,
 * active versus requested mode, geometry, monitor placement and live encode statistics.
 */
using System.Threading.Channels;
using PhoneLink.Core;
using Alrara.Display.Protocol;

namespace Alrara.Display;

public sealed record DisplaySnapshot(
    string PeerId,
    string PeerName,
    LinkTransport Transport,
    DisplayStatus Status,
    DisplayMode Mode,
    DisplayMode RequestedMode,
    int Width,
    int Height,
    int Hz,
    string Driver,
    string Reason,
    string Monitor,
    int ScalePercent,
    DisplaySide Side,
    double Fps,
    double EncodeMs,
    double Kbps,
    int DelayMs,
    string Encoder);

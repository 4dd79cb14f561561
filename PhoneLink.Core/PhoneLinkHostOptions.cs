/*
 * Settings for the PC host: its identity and pin store, modules, name, port range, loopback
 * restriction, mDNS advertising, and pairing and invite timeouts.
 */
using System.Text.Json;
using Makaretu.Dns;

namespace PhoneLink.Core;

public sealed class PhoneLinkHostOptions
{
    /// <summary>
    /// Identity and Pins must be set when the object is built; every other setting has a default.
    /// </summary>
    public required DeviceIdentity Identity { get; init; }
    public required PinStore Pins { get; init; }
    public IReadOnlyList<IPhoneLinkModule> Modules { get; init; } = Array.Empty<IPhoneLinkModule>();
    public string PcName { get; init; } = Environment.MachineName;
    public int BasePort { get; init; } = 47600;
    public int PortCount { get; init; } = 10;
    public bool LoopbackOnly { get; init; }
    public bool AdvertiseMdns { get; init; } = true;
    public string? MdnsInstanceName { get; init; }
    public TimeSpan PairingTimeout { get; init; } = TimeSpan.FromMinutes(2);
    public TimeSpan InviteLifetime { get; init; } = TimeSpan.FromMinutes(10);
}

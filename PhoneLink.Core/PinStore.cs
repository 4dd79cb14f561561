/*
 * Keeps the paired devices as a list guarded by one lock, loaded once at construction and
 * rewritten in full after each change when a path is set. Changed is raised after the lock is
 * released, and only when the list actually changed.
 */
using System.Text.Json;

namespace PhoneLink.Core;

public sealed record PinnedDevice(string Fingerprint, string Name, DateTimeOffset Added);

/// <summary>Paired devices by certificate fingerprint, kept in a JSON file (or only in memory when the path is null).</summary>
public sealed class PinStore
{
    /// <summary>
    /// Indented JSON, so the file can be read and edited by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string? _path;
    private readonly object _gate = new();
    private List<PinnedDevice> _pins = new();

    public PinStore(string? path)
    {
        _path = path;
        // A missing file starts an empty store, and so does a file whose JSON is null; malformed
        // JSON throws from the constructor.
        if (path != null && File.Exists(path))
            _pins = JsonSerializer.Deserialize<List<PinnedDevice>>(File.ReadAllText(path)) ?? new();
    }

    public event Action? Changed;

    /// <summary>
    /// A copy, safe to enumerate while pins change.
    /// </summary>
    public IReadOnlyList<PinnedDevice> All { get { lock (_gate) return _pins.ToArray(); } }

    public bool Contains(string fingerprint)
    {
        lock (_gate) return _pins.Any(p => p.Fingerprint == fingerprint);
    }

    /// <summary>Pins the device; pairing again only renames it.</summary>
    public void Add(string fingerprint, string name)
    {
        lock (_gate)
        {
            int i = _pins.FindIndex(p => p.Fingerprint == fingerprint);
            // The record copy keeps the fingerprint and the Added time, and updates only the name.
            if (i >= 0) _pins[i] = _pins[i] with { Name = name };
            else _pins.Add(new PinnedDevice(fingerprint, name, DateTimeOffset.UtcNow));
            // Saving inside the lock keeps concurrent writes to the file in order; Changed is
            // raised outside it.
            Save();
        }
        Changed?.Invoke();
    }

    public bool Remove(string fingerprint)
    {
        lock (_gate)
        {
            // With nothing matched, the method returns false without saving or raising Changed.
            if (_pins.RemoveAll(p => p.Fingerprint == fingerprint) == 0) return false;
            Save();
        }
        Changed?.Invoke();
        return true;
    }

    private void Save()
    {
        if (_path == null) return;
        // A relative path is resolved against the current directory, and its folder is created if
        // missing.
        var dir = Path.GetDirectoryName(Path.GetFullPath(_path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(_path, JsonSerializer.Serialize(_pins, Json));
    }
}

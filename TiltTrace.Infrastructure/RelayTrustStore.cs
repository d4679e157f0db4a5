using System.Text.Json;

namespace TiltTrace.Infrastructure;

public sealed record TrustedPhone(string SourceId, string DisplayName, DateTimeOffset TrustedAtUtc, DateTimeOffset LastSeenUtc);

/// <summary>
/// The phones that completed the discover handshake, saved as JSON so that a phone paired once is
/// still known after a restart. The default folder is the one that keeps pairing.code.
/// </summary>
public sealed class RelayTrustStore
{
    private readonly string _path;
    private readonly Dictionary<string, TrustedPhone> _phones;

    public RelayTrustStore(string? root)
    {
        var folder = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CYNEZO Labs", "TiltTrace");
        _path = Path.Combine(folder, "trusted-phones.json");
        var saved = File.Exists(_path) ? JsonSerializer.Deserialize<TrustedPhone[]>(File.ReadAllText(_path), WindowsRelayProtocol.JsonOptions) : null;
        _phones = (saved ?? []).ToDictionary(x => x.SourceId);
    }

    public void Trust(string sourceId, string displayName)
    {
        var now = DateTimeOffset.UtcNow;
        _phones[sourceId] = new TrustedPhone(sourceId, displayName, _phones.TryGetValue(sourceId, out var known) ? known.TrustedAtUtc : now, now);
        Save();
    }

    /// <summary>Only a phone that is already trusted gets its last-seen time updated.</summary>
    public void MarkSeen(string sourceId)
    {
        if (!_phones.TryGetValue(sourceId, out var known)) return;
        _phones[sourceId] = known with { LastSeenUtc = DateTimeOffset.UtcNow };
        Save();
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(_phones.Values, WindowsRelayProtocol.JsonOptions));
    }
}

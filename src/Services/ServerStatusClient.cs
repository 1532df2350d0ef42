using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;

namespace SelsaTor.Services;

/// <summary>
/// Reads the game server's status and the published version of a distribution.
/// </summary>
public sealed class ServerStatusClient
{
    private readonly HttpClient _client;

    public ServerStatusClient(HttpClient client)
    {
        _client = client;
    }

    /// <summary>
    /// The status address answers {"online": bool, "players": n, "maxPlayers": n}; a distribution
    /// without one, or an answer without "online", is Unknown.
    /// </summary>
    public async Task<ServerStatusSnapshot> GetStatusAsync(string distributionId, string? statusUrl, CancellationToken token)
    {
        if (statusUrl == null) return new ServerStatusSnapshot(ServerAvailability.Unknown);
        using var document = JsonDocument.Parse(await _client.GetStringAsync(statusUrl, token));
        var root = document.RootElement;
        int? Read(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetInt32() : null;
        var availability = !root.TryGetProperty("online", out var online) || online.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
            ? ServerAvailability.Unknown
            : online.GetBoolean() ? ServerAvailability.Online : ServerAvailability.Offline;
        return new ServerStatusSnapshot(availability, Read("players"), Read("maxPlayers"));
    }

    /// <summary>
    /// The archive distributions publish JSON with a "version"; the live installer plain text.
    /// </summary>
    public async Task<string> GetVersionAsync(string url, string distributionId, bool json, CancellationToken token)
    {
        var text = await _client.GetStringAsync(url, token);
        if (!json) return text.Trim();
        using var document = JsonDocument.Parse(text);
        return document.RootElement.TryGetProperty("version", out var version) && version.GetString() is { Length: > 0 } value
            ? value.Trim()
            : throw new InvalidDataException($"Version absente pour {distributionId}.");
    }
}

using System.Text.Json.Serialization;

namespace TempestLauncher.Core.Models;

/// <summary>Where LoginClient connects, and the version that the auth server checks.</summary>
public sealed class ServerProfile
{
    public string Host { get; init; } = "";
    public int AuthPort { get; init; }
    /// <summary>Sent as "version"; an auth server expecting another one answers VersionMismatch.</summary>
    public string Version { get; init; } = "";
}

/// <summary>One realm list entry: what a caller needs to build a ServerProfile.</summary>
public sealed class Realm
{
    [JsonPropertyName("name")]      public string Name { get; init; } = "";
    [JsonPropertyName("host")]      public string Host { get; init; } = "";
    [JsonPropertyName("auth_port")] public int AuthPort { get; init; }
}

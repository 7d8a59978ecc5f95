/*
 * Root object persisted in the encrypted profiles file. It holds profiles keyed by user key, plus
 * legacy global config and state that are held until the first new profile consumes them.
 */
namespace CyleVel.Service;

public sealed class UserLimiterProfile
{
    public string UserKey { get; set; } = string.Empty;

    public string UserName { get; set; } = "(desconocido)";

    public LimiterConfig Config { get; set; } = new();

    public LimiterState State { get; set; } = new();
}

public sealed class LimiterProfileStore
{
    public int SchemaVersion { get; set; } = 2;

    public Dictionary<string, UserLimiterProfile> Profiles { get; set; } =
        new();

    public bool LegacyProfilePending { get; set; }

    public LimiterConfig? LegacyConfig { get; set; }

    public LimiterState? LegacyState { get; set; }
}

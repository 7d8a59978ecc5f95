/*
 * Pairs a user key and display name with non-null default limiter settings and usage state.
 */
namespace CyleVel.Admin;
internal sealed class UserLimiterProfile
{
    public string UserKey { get; set; } = string.Empty;
    public string UserName { get; set; } = "(desconocido)";
    public LimiterConfig Config { get; set; } = new();
    public LimiterState State { get; set; } = new();
}

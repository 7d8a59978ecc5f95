namespace CyleVel.Admin;

internal sealed record WindowsUserIdentity(string UserKey, string UserName);

internal static class WindowsUserCatalog
{
    /// <summary>
    /// The users GPLService has given a profile, that is, those who have printed, sorted by name.
    /// </summary>
    public static IReadOnlyList<WindowsUserIdentity> GetKnownUsers()
    {
        return UserProfileStorage.GetProfiles()
            .Select(profile => new WindowsUserIdentity(profile.UserKey, profile.UserName))
            .OrderBy(user => user.UserName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }
}

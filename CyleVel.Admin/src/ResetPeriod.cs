namespace CyleVel.Admin;

/// <summary>
/// The same members, in the same order, as GPLService's ResetPeriod, whose names profiles.dat
/// stores.
/// </summary>
internal enum ResetPeriod
{
    Manual,
    Daily,
    Weekly,
    Monthly
}

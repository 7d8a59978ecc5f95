/*
 * Lists the reset periods: manual, daily, weekly and monthly.
 */
namespace CyleVel.Service
{
    public enum ResetPeriod
    {
        Manual,
        Daily,
        Weekly,
        Monthly
    }
}

/*
 * Chooses the scheduler wait in milliseconds: 900000, or fifteen minutes, when a login exists, and
 * 30000, or thirty seconds, otherwise.
 */
namespace CodiceApp.EventTracking
{
    public static class SchedulerInterval
    {
        public static int Get(bool existsLogin)
        {
            if (existsLogin)
                return MAX_INTERVAL;
            else
                return MIN_INTERVAL;
        }

        const int MIN_INTERVAL = 1000 * 30;
        const int MAX_INTERVAL = 1000 * 900;
    }
}

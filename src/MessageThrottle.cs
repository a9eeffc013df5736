namespace PeldeBex.ZoneStorage
{
    // Lets one message through now, then holds further ones back for the interval. Pure on purpose:
    // the caller passes the current time, so the throttle has no game dependency and can be tested.
    internal sealed class MessageThrottle
    {
        private readonly float _interval;
        private float _last;
        private bool _shown;

        public MessageThrottle(float intervalSeconds)
        {
            _interval = intervalSeconds;
        }

        public bool Allow(float now)
        {
            // The first call always passes, whatever the time. With an interval of 2, calls at 10,
            // 11 and 12 give true, false, true. A held-back call does not move _last.
            if (_shown && now - _last < _interval) return false;
            _shown = true;
            _last = now;
            return true;
        }
    }
}

using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.ZoneStorage
{
    internal sealed class FaultLimit
    {
        public readonly int Limit;
        public int Count { get; private set; }
        public bool Tripped { get { return Count >= Limit; } }

        public FaultLimit(int limit)
        {
            // A limit below 1 becomes 1, so the first Record trips it.
            Limit = limit < 1 ? 1 : limit;
        }

        // true exactly once, on the call that trips - callers want "report now", not "report forever".
        public bool Record()
        {
            if (Tripped)
            {
                // Once tripped, Count stops growing until Reset.
                return false;
            }
            Count += 1;
            return Tripped;
        }

        public void Reset()
        {
            Count = 0;
        }
    }
}

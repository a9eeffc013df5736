namespace PeldeBex.ZoneStorage
{
    // What a pull attempt hands back to its caller: the inventory already covers the need, storage
    // cannot cover it, or a pull is in flight and the caller's rerun comes later.
    internal enum PullOutcome
    {
        Covered,
        Unavailable,
        Pending
    }

    // The planner's verdict, as PullPlanner.Build sets it.
    internal enum PlanStatus
    {
        Ready,
        NothingNeeded,
        Missing,
        NoSpace
    }

    // One withdrawal of a plan: take Amount of Item from the source with SourceId.
    internal sealed class PullStep
    {
        public int SourceId;
        public string Item;
        public int Amount;
    }
}

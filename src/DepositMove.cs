namespace PeldeBex.ZoneStorage
{
    // One move of a deposit plan: Amount of Kind into the container with ContainerId, of which
    // IntoStacks tops up its stacks and IntoSlots fills its empty slots.
    internal sealed class DepositMove
    {
        public int ContainerId;
        public string Kind;
        public int Amount;
        public int IntoStacks;
        public int IntoSlots;
    }
}

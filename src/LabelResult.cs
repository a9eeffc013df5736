namespace PeldeBex.ZoneStorage
{
    // How a label request ended: written here, sent to the chest's owner, or why it was refused.
    internal enum LabelResult
    {
        Ok,
        Sent,
        Disabled,
        Gone,
        NotLabelable,
        NoAccess,
        InUse,
        NoOwner
    }
}

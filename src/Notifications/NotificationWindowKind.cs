namespace BrataDex.Notifications
{
    /// <summary>
    /// Which notification window an operator notification uses.
    /// </summary>
    internal enum NotificationWindowKind
    {
        /// <summary>The notification window (blue) for a completed operation.</summary>
        Result,

        /// <summary>The failure window (red) for a failed operation.</summary>
        Failure,
    }
}

namespace BrataDex.Status
{
    /// <summary>
    /// Business operation a single CLI invocation served — the unit of operator
    /// notification and of the end-of-run normalization (plans/2026-05-25.md,
    /// Part 27.1; the Print split in plans/0.6.0.md §8.A1).
    /// </summary>
    /// <remarks>
    /// The enum name is the stable identifier written to the operator history files
    /// (<c>lastNotification.operation=Submit</c>); renaming an entry invalidates the
    /// notification state of installed task batches (plans/0.5.0.md §9).
    /// </remarks>
    internal enum OperationKind
    {
        /// <summary>No notifiable operation: diagnostics, inspection, maintenance,
        /// version, credential storage.</summary>
        Maintenance,

        /// <summary>A form submission to a service (send port, send and record).</summary>
        Send,

        /// <summary>A receive run of one service (fetch receptions and replies).</summary>
        Receive,

        /// <summary>A read-only inspection of local reception storage (plans/0.6.0.md).</summary>
        Inspect,

        /// <summary>Printing a decoded reception or reply for an operator.</summary>
        Print,

        /// <summary>The Print preparation — fetch and decode before the dialog
        /// (plans/0.6.0.md §8.A1): its own budget and its own outage guard.</summary>
        PrintPreparation,

        /// <summary>The routine overview command (plans/0.6.0.F.md §A6.2): it never
        /// notifies on a normal outcome, and it owns the writing of the daily run history.</summary>
        Overview,

        /// <summary>Replacing this program file with a newer signed version
        /// (plans/2026-07-01.md).</summary>
        Update,
    }
}

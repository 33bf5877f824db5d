namespace BrataDex.Status
{
    /// <summary>
    /// Business operation a single CLI invocation served — the unit of operator
    /// notification and of the end-of-run normalization.
    /// </summary>
    /// <remarks>
    /// The enum name is the stable identifier written to the operator history files
    /// (<c>lastNotification.operation=Submit</c>); renaming an entry invalidates the
    /// notification state of installed task batches.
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

        /// <summary>A read-only inspection of local reception storage.</summary>
        Inspect,

        /// <summary>Printing a decoded reception or reply for an operator.</summary>
        Print,

        /// <summary>The Print preparation — fetch and decode before the dialog:
        /// its own budget and its own outage guard.</summary>
        PrintPreparation,

        /// <summary>The routine overview command: it never
        /// notifies on a normal outcome, and it owns the writing of the daily run history.</summary>
        Overview,

        /// <summary>Replacing this program file with a newer signed version.</summary>
        Update,
    }
}

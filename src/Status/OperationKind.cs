namespace BrataDex.Status
{
    /// <summary>
    /// Business operation a single CLI invocation served — the unit of operator
    /// notification and of the end-of-run normalization.
    /// </summary>
    internal enum OperationKind
    {
        /// <summary>No notifiable operation: diagnostics, inspection, maintenance,
        /// version, credential storage.</summary>
        Maintenance,

        /// <summary>A form submission to a service (send port, send and record).</summary>
        Send,

        /// <summary>A receive run of one service (fetch receptions and replies).</summary>
        Receive,

        /// <summary>A read-only inspection of the replies waiting at TORVOZA.</summary>
        Inspect,

        /// <summary>Printing a decoded reception or reply for an operator.</summary>
        Print,

        /// <summary>The Print preparation — writing the readable print-ready copies of
        /// replies already received; nothing is printed.</summary>
        PrintPreparation,

        /// <summary>The routine overview command: it never notifies on a normal outcome.</summary>
        Overview,

        /// <summary>Replacing this program file with a newer signed version.</summary>
        Update,
    }
}

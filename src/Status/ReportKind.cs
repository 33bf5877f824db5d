namespace BrataDex.Status
{
    /// <summary>
    /// Which notification window, after a notifiable operation, takes a final outcome:
    /// the informational "erledigt", a computer failure, or a window marking a form
    /// problem as such.
    /// </summary>
    /// <remarks>
    /// Only the success case has a countdown — the two problem windows stay on the
    /// screen until they are closed by hand.
    /// </remarks>
    internal enum ReportKind
    {
        /// <summary>The operation reached its intended end state.</summary>
        Success,

        /// <summary>The run started and found nothing to do (empty schedule, no new
        /// receptions): a real outcome, reported without telling "Erfolgreich" — the
        /// operator expects something a successful submission or delivery brought, and
        /// an empty result is not one of them.</summary>
        Nothing,

        /// <summary>No final answer yet (for example, reply outstanding); the correlation
        /// stays in the run marker for a later rerun.</summary>
        Pending,

        /// <summary>Final case irrecoverably unclear: decisions were not stored
        /// automatically.</summary>
        OutcomeUnknown,

        /// <summary>The form was submitted before, and the existing TORVOZA submission data
        /// file was found again and printed; the new form is not submitted and nothing is
        /// stored.</summary>
        Duplicate,

        /// <summary>The run used the LocalCapture transport mode: the request was written to
        /// the local capture folder and nothing was sent to TORVOZA.</summary>
        LocalCapture,

        /// <summary>Computer failure (TORVOZA outage, transport, machine state); its window
        /// stays on the screen until it is closed.</summary>
        Failure,
    }
}

/*
 * Holds the classification and operator texts for TORVOZA status codes and for outcomes that carry
 * no code. TorvozaStatusInfo is a read-only record of a code, its FailureCategory, the
 * specification text, the operator's cause and next step, and whether an input-delete decision is
 * offered; its boolean properties depend on the category alone. TorvozaStatusCatalog builds its
 * dictionary once, when the type is first used, and answers lookups by trimmed code. It also
 * creates fresh entries for local capture and for the three unknown-outcome reasons, and converts
 * those reasons to and from short text tokens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

// Maps the fixed TORVOZA statuscode enumeration onto the small set of operator failure categories.
// A code that is not in this catalog classifies as Unknown.
namespace BrataDex.Status
{
    /// <summary>
    /// Setters are private, so an instance cannot change after construction; Lookup hands out the
    /// shared catalog instance for every known code.
    /// </summary>
    internal sealed class TorvozaStatusInfo
    {
        /// <summary>
        /// This overload leaves OffersInputDeleteDecision false, as it is for every catalog entry
        /// except 403 and 405.
        /// </summary>
        public TorvozaStatusInfo(
            string code,
            FailureCategory category,
            string specDescription,
            string operatorCause,
            string operatorNextStep)
            : this(code, category, specDescription, operatorCause, operatorNextStep, false)
        {
        }

        public TorvozaStatusInfo(
            string code,
            FailureCategory category,
            string specDescription,
            string operatorCause,
            string operatorNextStep,
            bool offersInputDeleteDecision)
        {
            Code = code;
            Category = category;
            SpecDescription = specDescription;
            OperatorCause = operatorCause;
            OperatorNextStep = operatorNextStep;
            OffersInputDeleteDecision = offersInputDeleteDecision;
        }

        public string Code { get; private set; }

        public FailureCategory Category { get; private set; }

        public string SpecDescription { get; private set; }

        public string OperatorCause { get; private set; }

        public string OperatorNextStep { get; private set; }

        public bool OffersInputDeleteDecision { get; private set; }

        public bool IsSuccess
        {
            get { return Category == FailureCategory.Success; }
        }

        /// <summary>
        /// Pending counts as accepted, so 404 (still processing) passes here while IsSuccess stays
        /// false for it.
        /// </summary>
        public bool IsAcceptedForProcessing
        {
            get { return Category == FailureCategory.Success || Category == FailureCategory.Pending; }
        }

        /// <summary>
        /// Adds Duplicate to the accepted categories; for example, 405 is eligible here although
        /// IsAcceptedForProcessing is false for it. Every other category is excluded.
        /// </summary>
        public bool IsEligibleForConfirmationPolling
        {
            get
            {
                return Category == FailureCategory.Success
                    || Category == FailureCategory.Pending
                    || Category == FailureCategory.Duplicate;
            }
        }

        /// <summary>
        /// Only for categories where the operator must act or where the message explains a
        /// duplicate is TORVOZA's own text shown.
        /// </summary>
        public bool ShowsTorvozaMessageToOperator
        {
            get { return Category == FailureCategory.UserAction || Category == FailureCategory.Duplicate; }
        }
    }

    internal static class TorvozaStatusCatalog
    {
        private const string RetryLater = "Bitte versuchen Sie es in einigen Minuten erneut.";
        private const string LocalCaptureNextStep =
            "Bitte lassen Sie den Übertragungsmodus von Ihrer EDV-Betreuung umstellen, wenn Meldungen tatsächlich an TORVOZA gesendet werden sollen.";
        /// <summary>
        /// All three unknown-outcome entries share this text, which tells the operator to fetch
        /// confirmations before resending and relies on TORVOZA rejecting a repeated filing as a
        /// duplicate.
        /// </summary>
        private const string OutcomeUnknownNextStep =
            "Bitte holen Sie in einigen Minuten die Rückmeldungen ab. Liegt danach keine Bestätigung für diese Meldung vor, senden Sie sie erneut — TORVOZA erkennt eine doppelte Übermittlung und weist sie ab.";
        private const string ProgramFault = "Ein Programmfehler hat den Vorgang verhindert.";
        /// <summary>
        /// Built once by the static initialiser. Because Add uses Dictionary.Add, a repeated code
        /// would throw during type initialisation, and every member of the class would then fail.
        /// </summary>
        private static readonly Dictionary<string, TorvozaStatusInfo> Entries = BuildEntries();

        /// <summary>
        /// Codes are trimmed but not otherwise normalised, so " 000 " finds the success entry while
        /// "0" or "000a" does not. Null and unknown codes never return null; they get a new Unknown
        /// entry holding the trimmed code and an empty next step.
        /// </summary>
        public static TorvozaStatusInfo Lookup(string code)
        {
            TorvozaStatusInfo info;
            string key = code == null ? string.Empty : code.Trim();
            if (Entries.TryGetValue(key, out info))
            {
                return info;
            }

            return new TorvozaStatusInfo(key, FailureCategory.Unknown,
                "Nicht dokumentierter Statuscode.", "TORVOZA hat mit einem unbekannten Ergebnis geantwortet.", string.Empty);
        }

        public static FailureCategory CategoryOf(string code)
        {
            return Lookup(code).Category;
        }

        /// <summary>
        /// Returns a new entry with an empty code on each call. LocalCapture is none of the
        /// categories the derived flags test, so it counts as neither success, accepted nor
        /// eligible for polling.
        /// </summary>
        public static TorvozaStatusInfo ForLocalCapture()
        {
            return new TorvozaStatusInfo(
                string.Empty,
                FailureCategory.LocalCapture,
                "TransportMode LocalCapture: request written to the local capture folder, no HTTP request sent.",
                "Das Programm arbeitet im lokalen Testmodus; es wurde keine Verbindung zu TORVOZA hergestellt.",
                LocalCaptureNextStep);
        }

        public static string LocalCaptureToken()
        {
            return FailureCategories.ToToken(FailureCategory.LocalCapture);
        }

        /// <summary>
        /// With no HTTP status, the ServerError texts show (unbekannt) in place of a number.
        /// </summary>
        public static TorvozaStatusInfo ForUnknownOutcome(OutcomeUnknownReason reason)
        {
            return ForUnknownOutcome(reason, 0);
        }

        /// <summary>
        /// ServerError and UnreadableAnswer get their own texts; NoAnswer and any other value,
        /// including None, fall through to the no-answer text. httpStatus is used only for
        /// ServerError; for example, ServerError with 503 gives a cause reading TORVOZA hat mit
        /// HTTP 503 geantwortet.
        /// </summary>
        public static TorvozaStatusInfo ForUnknownOutcome(OutcomeUnknownReason reason, int httpStatus)
        {
            if (reason == OutcomeUnknownReason.ServerError)
            {
                return new TorvozaStatusInfo(
                    string.Empty,
                    FailureCategory.OutcomeUnknown,
                    "HTTP-Fehlerstatus " + FormatHttpStatus(httpStatus) + " von der Gegenstelle; die Antwort enthielt keine auswertbare TORVOZA-Antwort.",
                    "TORVOZA hat mit HTTP " + FormatHttpStatus(httpStatus) + " geantwortet (Serverfehler); die Antwort enthielt kein Ergebnis.",
                    OutcomeUnknownNextStep);
            }

            if (reason == OutcomeUnknownReason.UnreadableAnswer)
            {
                return new TorvozaStatusInfo(
                    string.Empty,
                    FailureCategory.OutcomeUnknown,
                    "Antwort von TORVOZA nicht auswertbar; kein Statuscode ermittelbar.",
                    "TORVOZA hat geantwortet, die Antwort war aber nicht lesbar.",
                    OutcomeUnknownNextStep);
            }

            return new TorvozaStatusInfo(
                string.Empty,
                FailureCategory.OutcomeUnknown,
                "Keine Antwort von TORVOZA erhalten, nachdem die Anfrage abgeschickt war.",
                "Die Verbindung zu TORVOZA ist abgebrochen, nachdem die Daten bereits übertragen waren.",
                OutcomeUnknownNextStep);
        }

        private static string FormatHttpStatus(int httpStatus)
        {
            // Zero stands for no recorded status, as in SoapParser.ReasonFor; the invariant
            // culture keeps the number's formatting independent of the current culture.
            return httpStatus == 0 ? "(unbekannt)" : httpStatus.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// None and any other value map to an empty string, which TryParseUnknownOutcomeToken
        /// rejects, so only the three real reasons survive a round trip.
        /// </summary>
        public static string UnknownOutcomeToken(OutcomeUnknownReason reason)
        {
            switch (reason)
            {
                case OutcomeUnknownReason.NoAnswer:
                    return "no-answer";
                case OutcomeUnknownReason.UnreadableAnswer:
                    return "unreadable-answer";
                case OutcomeUnknownReason.ServerError:
                    return "server-error";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// The comparison ignores case, so SERVER-ERROR parses as ServerError; on failure, reason
        /// stays None.
        /// </summary>
        public static bool TryParseUnknownOutcomeToken(string token, out OutcomeUnknownReason reason)
        {
            reason = OutcomeUnknownReason.None;
            if (string.IsNullOrEmpty(token))
            {
                return false;
            }

            if (string.Equals(token, UnknownOutcomeToken(OutcomeUnknownReason.NoAnswer), StringComparison.OrdinalIgnoreCase))
            {
                reason = OutcomeUnknownReason.NoAnswer;
                return true;
            }

            if (string.Equals(token, UnknownOutcomeToken(OutcomeUnknownReason.UnreadableAnswer), StringComparison.OrdinalIgnoreCase))
            {
                reason = OutcomeUnknownReason.UnreadableAnswer;
                return true;
            }

            if (string.Equals(token, UnknownOutcomeToken(OutcomeUnknownReason.ServerError), StringComparison.OrdinalIgnoreCase))
            {
                reason = OutcomeUnknownReason.ServerError;
                return true;
            }

            return false;
        }

        public static string CategoryTokenOf(string code)
        {
            return FailureCategories.ToToken(CategoryOf(code));
        }

        /// <summary>
        /// Keys are the exact three-digit strings. Categories: Success for 000, Pending for 404,
        /// Duplicate for 405, Retry for 406, 500 and 552, UserAction for 401, 403, 407, 551, 553
        /// and 558, and Support for 402, 554, 555, 557 and 559.
        /// </summary>
        private static Dictionary<string, TorvozaStatusInfo> BuildEntries()
        {
            Dictionary<string, TorvozaStatusInfo> entries = new Dictionary<string, TorvozaStatusInfo>();
            Add(entries, new TorvozaStatusInfo("000", FailureCategory.Success,
                "OK.",
                "TORVOZA hat den Vorgang bestätigt.", string.Empty));
            Add(entries, new TorvozaStatusInfo("401", FailureCategory.UserAction,
                "dateiName zu lange (max 255).",
                "Der Name der Meldungsdatei ist zu lang (maximal 255 Zeichen).",
                "Bitte benennen Sie die Datei kürzer und senden Sie die Meldung erneut."));
            // Support entries that reuse ProgramFault have an empty next step; 557 is the only
            // Support entry with its own cause and next step.
            Add(entries, new TorvozaStatusInfo("402", FailureCategory.Support,
                "dateiName nicht gesetzt.", ProgramFault, string.Empty));
            Add(entries, new TorvozaStatusInfo("403", FailureCategory.UserAction,
                "Datei nicht verarbeitet.",
                "TORVOZA hat die Meldung inhaltlich abgelehnt.",
                "Bitte korrigieren Sie die Meldung in Ihrem Lohnverrechnungsprogramm und senden Sie sie erneut.",
                true));
            // This is the only Pending entry, so besides 000 it is the one code that
            // IsAcceptedForProcessing admits.
            Add(entries, new TorvozaStatusInfo("404", FailureCategory.Pending,
                "Datei wird noch verarbeitet (Verarbeitung dauert länger als 40 Sekunden).",
                "Die Meldung wurde an TORVOZA übermittelt, die Verarbeitung dauert aber noch an.",
                "Bitte holen Sie die Rückmeldung später ab."));
            // The duplicate entry has no next step but, like 403, offers the input-delete
            // decision.
            Add(entries, new TorvozaStatusInfo("405", FailureCategory.Duplicate,
                "Datei ist Duplikat.", "Diese Meldung wurde bereits früher an TORVOZA übermittelt.", string.Empty, true));
            // 406 concerns fetching a confirmation rather than sending one, and like 500 and 552
            // it uses the shared retry-later text.
            Add(entries, new TorvozaStatusInfo("406", FailureCategory.Retry,
                "Datei mit Protokollnummer nicht vorhanden.",
                "Die Rückmeldung steht bei TORVOZA noch nicht zum Abholen bereit.", RetryLater));
            Add(entries, new TorvozaStatusInfo("407", FailureCategory.UserAction,
                "Keine Berechtigung um Datei zu empfangen (Seriennummer stimmt nicht mit der ursprünglich übermittelten Datei überein).",
                "Die hinterlegte Seriennummer gehört nicht zu dieser Meldung, daher darf die Rückmeldung nicht abgeholt werden.",
                "Bitte prüfen Sie, ob die richtige Seriennummer hinterlegt ist."));
            Add(entries, new TorvozaStatusInfo("500", FailureCategory.Retry,
                "Interner Verarbeitungsfehler.", "Bei TORVOZA ist ein interner Fehler aufgetreten.", RetryLater));
            // TORVOZA rejects requests whose created stamp is over 60 seconds old, so local clock
            // drift surfaces as this code.
            Add(entries, new TorvozaStatusInfo("551", FailureCategory.UserAction,
                "Request abgelaufen (created älter als 60 Sekunden).",
                "TORVOZA hat die Anfrage als abgelaufen zurückgewiesen. Das passiert, wenn Datum und Uhrzeit dieses PCs falsch gehen.",
                "Bitte prüfen Sie die Windows-Datums- und Zeiteinstellung (Zeitzone und automatische Zeitsynchronisierung) und starten Sie den Vorgang erneut."));
            Add(entries, new TorvozaStatusInfo("552", FailureCategory.Retry,
                "Nonce wurde bereits verwendet.",
                "Die Anfrage wurde von TORVOZA als doppelt erkannt.", RetryLater));
            Add(entries, new TorvozaStatusInfo("553", FailureCategory.UserAction,
                "Seriennummer für dieses Service nicht berechtigt.",
                "Die hinterlegte Seriennummer ist bei TORVOZA für dieses Service nicht freigeschaltet.",
                "Bitte lassen Sie die Freischaltung bei TORVOZA bzw. Ihrer Krankenkasse veranlassen."));
            Add(entries, new TorvozaStatusInfo("554", FailureCategory.Support,
                "Nonce nicht gesetzt.", ProgramFault, string.Empty));
            Add(entries, new TorvozaStatusInfo("555", FailureCategory.Support,
                "Created nicht gesetzt.", ProgramFault, string.Empty));
            Add(entries, new TorvozaStatusInfo("557", FailureCategory.Support,
                "API Key ungültig.",
                "Der im Programm hinterlegte TORVOZA-Schlüssel wird von TORVOZA nicht akzeptiert. Diesen Schlüssel liefert der Hersteller aus, er kann nicht selbst geändert werden.",
                "Bitte wenden Sie sich an Ihre EDV-Betreuung; der TORVOZA-Schlüssel muss vom Hersteller neu eingespielt werden."));
            Add(entries, new TorvozaStatusInfo("558", FailureCategory.UserAction,
                "Seriennummer und/oder Kundenpasswort falsch.",
                "Die gespeicherte Seriennummer oder das gespeicherte Kundenpasswort ist falsch.",
                "Bitte hinterlegen Sie die TORVOZA-Zugangsdaten neu und starten Sie den Vorgang anschließend erneut."));
            Add(entries, new TorvozaStatusInfo("559", FailureCategory.Support,
                "Unerlaubter Content Type.", ProgramFault, string.Empty));
            return entries;
        }

        private static void Add(IDictionary<string, TorvozaStatusInfo> entries, TorvozaStatusInfo info)
        {
            entries.Add(info.Code, info);
        }
    }
}

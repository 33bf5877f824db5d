/*
 * Holds one fixed set of German titles, consequence sentences and headlines for each operation
 * kind and hands out the matching set. Eight shared instances are built once in static
 * initializers, and For returns them by reference, so every caller asking for the same operation
 * gets the same object. Each builder sets all fifteen properties, and nothing outside the builders
 * assigns them. A separate check tells which operations show their outcome banner to the operator.
 */
using System;

namespace BrataDex.Status
{
    /// <summary>
    /// One operation's sentences: titles, consequences and headlines.
    ///
    /// Nothing here generates a sentence. Every string below is a hardcoded, German constant for one
    /// operation; this type only selects the right ones.
    /// </summary>
    internal sealed class OperationVocabulary
    {
        /// <summary>
        /// Initialized once, in declaration order, before For first reads them; the builders do not
        /// depend on each other, so the order carries no meaning.
        /// </summary>
        private static readonly OperationVocabulary SendVocabulary = BuildSend();
        private static readonly OperationVocabulary ReceiveVocabulary = BuildReceive();
        private static readonly OperationVocabulary InspectVocabulary = BuildInspect();
        private static readonly OperationVocabulary PrintVocabulary = BuildPrint();
        private static readonly OperationVocabulary MaintenanceVocabulary = BuildMaintenance();
        private static readonly OperationVocabulary PrintPreparationVocabulary = BuildPrintPreparation();
        private static readonly OperationVocabulary OverviewVocabulary = BuildOverview();
        private static readonly OperationVocabulary UpdateVocabulary = BuildUpdate();

        /// <summary>
        /// Private, so only the builders below create instances, through object initializers that
        /// can reach the private setters.
        /// </summary>
        private OperationVocabulary()
        {
        }

        // ------------------------------------------------------------------ headline titles, one per finding

        public string FailureTitle { get; private set; }
        public string SuccessTitle { get; private set; }
        public string NothingTitle { get; private set; }
        public string PendingTitle { get; private set; }
        public string DuplicateTitle { get; private set; }
        public string OutcomeUnknownTitle { get; private set; }
        /// <summary>
        /// Every builder sets this title to the same text.
        /// </summary>
        public string LocalCaptureTitle { get; private set; }

        // ------------------------------------------------------------------ the "what that means" bodies

        public string FailureConsequence { get; private set; }
        /// <summary>
        /// Only failure, duplicate, outcome-unknown and local capture get a consequence body;
        /// success, nothing and pending are covered by the headline group below.
        /// </summary>
        public string DuplicateConsequence { get; private set; }
        public string OutcomeUnknownConsequence { get; private set; }
        public string LocalCaptureConsequence { get; private set; }

        // ------------------------------------------------------------- the "what it means" statement, per finding

        public string SuccessHeadline { get; private set; }
        public string NothingHeadline { get; private set; }
        public string PendingHeadline { get; private set; }
        public string PendingNextStep { get; private set; }

        /// <summary>
        /// Returns the shared instance for the operation, so repeated calls for the same kind give
        /// the same object.
        /// </summary>
        public static OperationVocabulary For(OperationKind operation)
        {
            switch (operation)
            {
                case OperationKind.Send:
                    return SendVocabulary;
                case OperationKind.Receive:
                    return ReceiveVocabulary;
                case OperationKind.Inspect:
                    return InspectVocabulary;
                case OperationKind.Print:
                    return PrintVocabulary;
                case OperationKind.Maintenance:
                    return MaintenanceVocabulary;
                case OperationKind.PrintPreparation:
                    return PrintPreparationVocabulary;
                case OperationKind.Overview:
                    return OverviewVocabulary;
                case OperationKind.Update:
                    return UpdateVocabulary;
            }

            // Any operation not in the switch is reported and answered with the maintenance
            // sentences, so callers always get a non-null vocabulary with generic wording.
            VocabularyGap.Report("OperationVocabulary.For", operation);
            return MaintenanceVocabulary;
        }

        /// <summary>True for the operations an operator is expected to read the outcome banner of.</summary>
        public static bool ReportsResultToOperator(OperationKind operation)
        {
            // Maintenance, PrintPreparation and Overview give false. Every other value gives true,
            // including one outside the named members, because the last comparison excludes only
            // Overview.
            switch (operation)
            {
                case OperationKind.Maintenance:
                case OperationKind.PrintPreparation:
                    return false;
            }

            return operation != OperationKind.Overview;
        }

        private static OperationVocabulary BuildSend()
        {
            // The outcome-unknown consequence points to a backup copy in the sent-files folder,
            // and the failure and local-capture consequences say in capitals that nothing was
            // transmitted.
            return new OperationVocabulary
            {
                FailureTitle = "Meldung konnte nicht übermittelt werden",
                SuccessTitle = "Meldung übermittelt",
                NothingTitle = "Nichts zu senden",
                PendingTitle = "Bestätigung ausstehend",
                DuplicateTitle = "Bereits übermittelt",
                OutcomeUnknownTitle = "Übermittlung unklar",
                LocalCaptureTitle = "Testmodus",

                FailureConsequence = "Die Meldung wurde NICHT an TORVOZA übermittelt.",
                DuplicateConsequence = "Es wurde nichts doppelt eingebracht.",
                OutcomeUnknownConsequence = "Ob TORVOZA die Meldung erhalten hat, lässt sich derzeit nicht " +
                    "feststellen. Eine Sicherungskopie der Datei liegt im Ordner \"sent-files\".",
                LocalCaptureConsequence = "Die Meldung wurde NICHT an TORVOZA übermittelt. Sie wurde nur lokal " +
                    "gespeichert.",

                SuccessHeadline = "Die Meldung wurde an TORVOZA übermittelt.",
                NothingHeadline = "Es lag keine Meldung zum Senden vor.",
                PendingHeadline = "Die Meldung wurde an TORVOZA übermittelt, es liegt aber noch keine Bestätigung " +
                    "vor.",
                PendingNextStep = "Bitte holen Sie die Rückmeldungen später erneut ab."
            };
        }

        private static OperationVocabulary BuildReceive()
        {
            // Every consequence except the duplicate one adds that reports already sent are not
            // affected, so a failed fetch does not read as a failed send.
            return new OperationVocabulary
            {
                FailureTitle = "Rückmeldungen konnten nicht abgeholt werden",
                SuccessTitle = "Rückmeldungen abgeholt",
                NothingTitle = "Keine neuen Rückmeldungen",
                PendingTitle = "Rückmeldung noch nicht bereit",
                DuplicateTitle = "Bereits abgeholt",
                OutcomeUnknownTitle = "Abholung unklar",
                LocalCaptureTitle = "Testmodus",

                FailureConsequence = "Es wurden keine Rückmeldungen abgeholt. Bereits gesendete Meldungen sind " +
                    "davon nicht betroffen.",
                DuplicateConsequence = "Diese Rückmeldung liegt bereits gespeichert vor.",
                OutcomeUnknownConsequence = "Ob eine Rückmeldung abgeholt wurde, lässt sich derzeit nicht " +
                    "feststellen. Bereits gesendete Meldungen sind davon nicht betroffen.",
                LocalCaptureConsequence = "Es wurden keine Rückmeldungen von TORVOZA abgeholt. Bereits gesendete " +
                    "Meldungen sind davon nicht betroffen.",

                SuccessHeadline = "Die Rückmeldungen von TORVOZA wurden abgeholt.",
                NothingHeadline = "Es liegen derzeit keine neuen Rückmeldungen von TORVOZA vor.",
                PendingHeadline = "Die Rückmeldung steht bei TORVOZA noch nicht zum Abholen bereit.",
                PendingNextStep = "Bitte holen Sie die Rückmeldungen später erneut ab."
            };
        }

        private static OperationVocabulary BuildInspect()
        {
            // Inspect only lists what is waiting, so its local-capture consequence says the list
            // did not come from the remote side instead of speaking of transmission.
            return new OperationVocabulary
            {
                FailureTitle = "Rückmeldungen konnten nicht abgefragt werden",
                SuccessTitle = "Rückmeldungen abgefragt",
                NothingTitle = "Keine Rückmeldungen vorhanden",
                PendingTitle = "Abfrage noch nicht möglich",
                DuplicateTitle = "Bereits abgefragt",
                OutcomeUnknownTitle = "Abfrage unklar",
                LocalCaptureTitle = "Testmodus",

                FailureConsequence = "Es konnte nicht abgefragt werden, was bei TORVOZA bereitliegt. Bereits " +
                    "gesendete Meldungen sind davon nicht betroffen.",
                DuplicateConsequence = "Es wurde nichts doppelt abgefragt.",
                OutcomeUnknownConsequence = "Es ist unklar, was bei TORVOZA bereitliegt. Bereits gesendete " +
                    "Meldungen sind davon nicht betroffen.",
                LocalCaptureConsequence = "Es wurde nicht bei TORVOZA abgefragt; die Liste stammt nicht von TORVOZA.",

                SuccessHeadline = "Die Liste der verfügbaren Rückmeldungen wurde abgefragt.",
                NothingHeadline = "Bei TORVOZA liegen derzeit keine Rückmeldungen bereit.",
                PendingHeadline = "Die Abfrage ist noch nicht abgeschlossen.",
                PendingNextStep = "Bitte versuchen Sie es in einigen Minuten erneut."
            };
        }

        private static OperationVocabulary BuildPrint()
        {
            // Print shares its local-capture consequence, stating that nothing was sent or
            // fetched, with PrintPreparation, Overview, Update and Maintenance.
            return new OperationVocabulary
            {
                FailureTitle = "Drucken nicht möglich",
                SuccessTitle = "Druck gestartet",
                NothingTitle = "Nichts zu drucken",
                PendingTitle = "Druck ausstehend",
                DuplicateTitle = "Bereits gedruckt",
                OutcomeUnknownTitle = "Druck unklar",
                LocalCaptureTitle = "Testmodus",

                FailureConsequence = "Es wurde nichts gedruckt.",
                DuplicateConsequence = "Es wurde nichts doppelt gedruckt.",
                OutcomeUnknownConsequence = "Ob gedruckt wurde, lässt sich nicht feststellen.",
                LocalCaptureConsequence = "Es wurde nichts an TORVOZA übermittelt und nichts von TORVOZA abgeholt.",

                SuccessHeadline = "Die Dokumente wurden an den Drucker übergeben.",
                NothingHeadline = "Es lagen keine Dokumente zum Drucken vor.",
                PendingHeadline = "Der Druckauftrag ist noch nicht abgeschlossen.",
                PendingNextStep = "Bitte prüfen Sie die Druckerwarteschlange."
            };
        }

        /// <summary>
        /// "Druckfassungen" deliberately replaces the word "Druck": the operator did not ask for a printout,
        /// so a headline that still said "Drucken nicht möglich" would be the run's wrong finding.
        /// </summary>
        private static OperationVocabulary BuildPrintPreparation()
        {
            // The failure and outcome-unknown consequences both state that the received original
            // files are unchanged.
            return new OperationVocabulary
            {
                FailureTitle = "Druckfassungen nicht erstellt",
                SuccessTitle = "Druckfassungen erstellt",
                NothingTitle = "Keine Druckfassungen nötig",
                PendingTitle = "Druckfassungen ausstehend",
                DuplicateTitle = "Druckfassungen bereits aktuell",
                OutcomeUnknownTitle = "Druckfassungen unklar",
                LocalCaptureTitle = "Testmodus",

                FailureConsequence = "Die empfangenen Originaldateien sind unverändert.",
                DuplicateConsequence = "Es wurde nichts doppelt erstellt.",
                OutcomeUnknownConsequence = "Ob alle Druckfassungen erstellt wurden, lässt sich nicht " +
                    "feststellen. Die empfangenen Originaldateien sind unverändert.",
                LocalCaptureConsequence = "Es wurde nichts an TORVOZA übermittelt und nichts von TORVOZA abgeholt.",

                SuccessHeadline = "Die lesbaren Druckfassungen wurden erstellt.",
                NothingHeadline = "Es waren keine Druckfassungen zu erstellen.",
                PendingHeadline = "Die Erstellung der Druckfassungen ist noch nicht abgeschlossen.",
                PendingNextStep = "Bitte starten Sie den Vorgang später erneut."
            };
        }

        private static OperationVocabulary BuildOverview()
        {
            // The duplicate finding means no second window was opened; ReportsResultToOperator
            // gives false for Overview.
            return new OperationVocabulary
            {
                FailureTitle = "Übersicht konnte nicht geöffnet werden",
                SuccessTitle = "Übersicht geöffnet",
                NothingTitle = "Keine druckfertigen Dateien",
                PendingTitle = "Übersicht ausstehend",
                DuplicateTitle = "Übersicht bereits geöffnet",
                OutcomeUnknownTitle = "Übersicht unklar",
                LocalCaptureTitle = "Testmodus",

                FailureConsequence = "Die Rückmeldungen und ihre Druckfassungen sind unverändert.",
                DuplicateConsequence = "Es wurde kein zweites Fenster geöffnet.",
                OutcomeUnknownConsequence = "Ob die Übersicht geöffnet wurde, lässt sich nicht feststellen. Die " +
                    "Rückmeldungen und ihre Druckfassungen sind unverändert.",
                LocalCaptureConsequence = "Es wurde nichts an TORVOZA übermittelt und nichts von TORVOZA abgeholt.",

                SuccessHeadline = "Die Übersicht der druckfertigen Dateien wurde geöffnet.",
                NothingHeadline = "Es liegen keine druckfertigen Dateien vor.",
                PendingHeadline = "Die Übersicht wird noch geöffnet.",
                PendingNextStep = "Bitte warten Sie einen Moment."
            };
        }

        private static OperationVocabulary BuildUpdate()
        {
            // The pending title and headline announce an available version, which
            // ForUpdateAvailable reports with the Pending category. The outcome-unknown
            // consequence says the program cannot start from this folder until the previous
            // version is restored.
            return new OperationVocabulary
            {
                FailureTitle = "Aktualisierung nicht möglich",
                SuccessTitle = "Neue Version installiert",
                NothingTitle = "Version ist aktuell",
                PendingTitle = "Neue Version verfügbar",
                DuplicateTitle = "Bereits aktualisiert",
                OutcomeUnknownTitle = "Aktualisierung unvollständig",
                LocalCaptureTitle = "Testmodus",

                FailureConsequence = "Die installierte Version ist unverändert und arbeitet normal weiter.",
                DuplicateConsequence = "Es wurde nichts doppelt installiert.",
                OutcomeUnknownConsequence = "BrataDex kann aus diesem Ordner erst wieder gestartet werden, " +
                    "wenn die bisherige Version zurückgestellt ist.",
                LocalCaptureConsequence = "Es wurde nichts an TORVOZA übermittelt und nichts von TORVOZA abgeholt.",

                SuccessHeadline = "Die neue Version von BrataDex wurde installiert.",
                NothingHeadline = "BrataDex ist auf dem neuesten Stand.",
                PendingHeadline = "Eine neue Version von BrataDex ist verfügbar.",
                PendingNextStep = "Bitte lassen Sie die neue Version installieren."
            };
        }

        private static OperationVocabulary BuildMaintenance()
        {
            // Also the set For returns for unlisted operations, so its texts speak of a setting or
            // a process in general terms.
            return new OperationVocabulary
            {
                FailureTitle = "Einstellung nicht gespeichert",
                SuccessTitle = "Einstellung gespeichert",
                NothingTitle = "Nichts geändert",
                PendingTitle = "Vorgang ausstehend",
                DuplicateTitle = "Bereits vorhanden",
                OutcomeUnknownTitle = "Vorgang unklar",
                LocalCaptureTitle = "Testmodus",

                FailureConsequence = "Die Änderung wurde nicht gespeichert.",
                DuplicateConsequence = "Es wurde nichts doppelt gespeichert.",
                OutcomeUnknownConsequence = "Ob die Änderung gespeichert wurde, lässt sich nicht feststellen.",
                LocalCaptureConsequence = "Es wurde nichts an TORVOZA übermittelt und nichts von TORVOZA abgeholt.",

                SuccessHeadline = "Die Änderung wurde gespeichert.",
                NothingHeadline = "Es wurde nichts geändert.",
                PendingHeadline = "Der Vorgang ist noch nicht abgeschlossen.",
                PendingNextStep = "Bitte versuchen Sie es später erneut."
            };
        }
    }
}

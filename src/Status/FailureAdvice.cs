/*
 * Builds the failure reports that pair a German cause and next step for the operator with a
 * category, a log tag, an English log description and a console line. Every instance comes from
 * one of the static factories, and each factory fixes its own category and tag. The private
 * constructor only stores the values and turns null strings into empty ones. Reports built from a
 * status or an unknown outcome take their texts from a status catalog. The other factories carry
 * hard-coded texts, chosen by the failure kind, the update refusal reason, the print status or the
 * exception type. Whether a support hint applies depends on the category alone.
 */
using System;
using System.Net;
using BrataDex.Commands;

namespace BrataDex.Status
{
    /// <summary>
    /// The decision aid attached to every failure report.
    /// </summary>
    internal sealed class FailureAdvice
    {
        /// <summary>
        /// Being private, this constructor leaves the factories below as the only way to get an
        /// instance, and no member reassigns a property afterwards. Every string argument is
        /// normalized so that readers of the properties never meet null.
        /// </summary>
        private FailureAdvice(
            FailureCategory category,
            string statusCode,
            string cause,
            string nextStep,
            string detail,
            string logCategory,
            string logDescription,
            string consoleMessage)
        {
            // The category is stored as given and not checked, so a value outside the named
            // members passes through and shows up only later, for example in
            // FailureCategories.ToToken.
            Category = category;
            // StatusCode stays empty, not null, for every report that did not come from a reply,
            // and that is what every factory except ForStatus passes.
            StatusCode = statusCode ?? string.Empty;
            Cause = cause ?? string.Empty;
            NextStep = nextStep ?? string.Empty;
            Detail = detail ?? string.Empty;
            LogCategory = logCategory ?? string.Empty;
            LogDescription = logDescription ?? string.Empty;
            ConsoleMessage = consoleMessage ?? string.Empty;
        }

        /// <summary>The outcome category; not shown raw.</summary>
        public FailureCategory Category { get; private set; }

        /// <summary>The TORVOZA status code recognized, or empty when the failure did not come from a reply.</summary>
        public string StatusCode { get; private set; }

        /// <summary>German, addressed to whoever runs the program.</summary>
        public string Cause { get; private set; }

        /// <summary>What to do instead, in the foreground vocabulary. Empty when the cause is self-evident.</summary>
        public string NextStep { get; private set; }

        /// <summary>
        /// TORVOZA's own message, only where the recognized status allows showing it; empty otherwise.
        /// </summary>
        public string Detail { get; private set; }

        /// <summary>Log tag.</summary>
        public string LogCategory { get; private set; }

        /// <summary>Log description.</summary>
        public string LogDescription { get; private set; }

        /// <summary>Message for the console log.</summary>
        public string ConsoleMessage { get; private set; }

        /// <summary>
        /// Decided by the category alone. For example, ForUpdateAvailable (Pending) yields false,
        /// while ForReplyNotStored (Support) and a WebException report (Retry) yield true.
        /// </summary>
        public bool NeedsSupportHint
        {
            // The rule lives in FailureCategories, so adding a category there changes this answer
            // for every factory at once.
            get { return FailureCategories.NeedsSupportHint(Category); }
        }

        /// <summary>
        /// Overload without a reply message, so Detail is always empty for reports built through
        /// it.
        /// </summary>
        public static FailureAdvice ForStatus(string statusCode)
        {
            // Passing null here lands on the same empty-message check as an empty string in the
            // two-argument overload.
            return ForStatus(statusCode, null);
        }

        /// <summary>
        /// The catalog decides category, cause, next step and log description from the status code;
        /// this method only adds TORVOZA's own message where the status permits it.
        /// </summary>
        public static FailureAdvice ForStatus(string statusCode, string torvozaMessage)
        {
            // info.Code, not the raw argument, becomes StatusCode and feeds the console line, so
            // the stored code is whatever the catalog returns for this input.
            TorvozaStatusInfo info = TorvozaStatusCatalog.Lookup(statusCode);
            // Stays empty when the status forbids showing TORVOZA's text or when no message came with
            // the reply, even if one was passed.
            string detail = string.Empty;

            // TORVOZA's own message is shown to the operator only for statuses that allow it.
            if (info.ShowsTorvozaMessageToOperator && !string.IsNullOrEmpty(torvozaMessage))
            {
                // The German label goes in front so that the operator can tell the remote wording
                // apart from the program's own cause text.
                detail = "Rückmeldung von TORVOZA: " + torvozaMessage;
            }

            // The console line is "status=" followed by the catalog code, or empty when the
            // catalog gives no code, so a blank code never produces a bare "status=".
            return new FailureAdvice(
                info.Category,
                info.Code,
                info.OperatorCause,
                info.OperatorNextStep,
                detail,
                "TorvozaStatus",
                info.SpecDescription,
                string.IsNullOrEmpty(info.Code) ? string.Empty : "status=" + info.Code);
        }

        /// <summary>
        /// Passes 0 as the HTTP status for callers that have none; how 0 is treated is up to the
        /// catalog.
        /// </summary>
        public static FailureAdvice ForUnknownOutcome(OutcomeUnknownReason reason)
        {
            // Keeps a single code path, so both overloads get the same tag and token logic.
            return ForUnknownOutcome(reason, 0);
        }

        /// <summary>
        /// StatusCode is always empty here because the outcome was not read from a TORVOZA reply; the
        /// console line carries the local outcome token instead.
        /// </summary>
        public static FailureAdvice ForUnknownOutcome(OutcomeUnknownReason reason, int httpStatus)
        {
            // Reason and HTTP status both go to the catalog to pick category and texts, while the
            // console token comes from a separate catalog call on the reason alone, so httpStatus
            // cannot change the token.
            TorvozaStatusInfo info = TorvozaStatusCatalog.ForUnknownOutcome(reason, httpStatus);
            // Detail is forced empty: with no reply there is no remote message to show, whatever
            // the catalog holds.
            return new FailureAdvice(
                info.Category,
                string.Empty,
                info.OperatorCause,
                info.OperatorNextStep,
                string.Empty,
                "OutcomeUnknown",
                info.SpecDescription,
                "localOutcome=" + TorvozaStatusCatalog.UnknownOutcomeToken(reason));
        }

        /// <summary>
        /// Used for runs that only captured the report locally; like unknown outcomes it carries no
        /// TORVOZA status and tags the console line with a local outcome token.
        /// </summary>
        public static FailureAdvice ForLocalCapture()
        {
            // Category and texts come from the catalog as for unknown outcomes; only the log tag
            // and the token call differ.
            TorvozaStatusInfo info = TorvozaStatusCatalog.ForLocalCapture();
            // Like ForUnknownOutcome, this passes an empty status code, so NeedsSupportHint
            // depends only on the category the catalog picks for local capture.
            return new FailureAdvice(
                info.Category,
                string.Empty,
                info.OperatorCause,
                info.OperatorNextStep,
                string.Empty,
                "LocalCapture",
                info.SpecDescription,
                "localOutcome=" + TorvozaStatusCatalog.LocalCaptureToken());
        }

        /// <summary>TORVOZA said a reply exists, but it was stored nowhere.</summary>
        public static FailureAdvice ForReplyNotStored()
        {
            // Support, not Retry: a reply acknowledged by TORVOZA but stored nowhere needs someone to
            // check, even though the next step tells the operator to fetch again.
            return new FailureAdvice(
                FailureCategory.Support,
                string.Empty,
                "Eine von TORVOZA bereitgestellte Rückmeldung konnte nicht gespeichert werden.",
                "Bitte führen Sie die Abholung erneut aus.",
                string.Empty,
                "ReplyNotStored",
                "A reply was requested from TORVOZA and did not reach any storage location.",
                "receive.notStored=true");
        }

        public static FailureAdvice ForReplyStoredOutsideOutputFolder(string fallbackDirectory)
        {
            // A null or empty directory drops the location sentence entirely. Otherwise the
            // sentence is appended with a leading space, so the cause reads as two sentences.
            string location = string.IsNullOrEmpty(fallbackDirectory)
                ? string.Empty
                : " Die Rückmeldungen wurden unter " + fallbackDirectory + " gespeichert.";

            // Support even though the replies exist, because they sit outside the configured
            // folder and the next step asks the operator to secure them.
            return new FailureAdvice(
                FailureCategory.Support,
                string.Empty,
                "Der eingestellte Ausgabeordner konnte nicht beschrieben werden." + location,
                "Bitte sichern Sie die genannten Dateien.",
                string.Empty,
                "ReplyStoredOutsideOutputFolder",
                "The configured output folder could not be written; replies were stored in a fallback location.",
                "receive.fallbackStore=true");
        }

        /// <summary>
        /// UserAction rather than Support, because storing serial number and password again under
        /// the current Windows login is what the next step asks for.
        /// </summary>
        public static FailureAdvice ForCredentialsOfAnotherWindowsUser()
        {
            // The console message is a plain English sentence that names neither the other user
            // nor any path.
            return new FailureAdvice(
                FailureCategory.UserAction,
                string.Empty,
                "Die gespeicherten TORVOZA-Zugangsdaten wurden unter einem anderen Windows-Benutzer hinterlegt " +
                    "und können mit dieser Anmeldung nicht gelesen werden.",
                "Bitte hinterlegen Sie Seriennummer und Kundenpasswort unter dieser Windows-Anmeldung erneut.",
                string.Empty,
                "CredentialsForAnotherUser",
                "DPAPI decryption failed: credentials were protected for a different Windows user.",
                "Stored credentials cannot be decrypted for the current Windows user.");
        }

        /// <summary>
        /// BrataDex was started with no input file, neither on the command line nor in the configuration.
        /// Written for the person using it: it names no file name, no configuration file and no command.
        /// </summary>
        public static FailureAdvice ForMissingInputConfiguration()
        {
            // Support, not UserAction: the cause offers the operator nothing to supply, so the
            // next step sends them to their IT support instead.
            return new FailureAdvice(
                FailureCategory.Support,
                string.Empty,
                "BrataDex wurde ohne Meldungsdatei aufgerufen.",
                "Bitte wenden Sie sich an Ihre EDV-Betreuung.",
                string.Empty,
                "InputNotConfigured",
                "No input file was configured and none was passed on the command line.",
                "No input file was provided.");
        }

        /// <summary>The file <c>send</c> was asked to transmit does not exist.</summary>
        public static FailureAdvice ForMissingInputFile(string path)
        {
            // The path goes only into the console message; the operator's cause never names it. A
            // null path concatenates as empty, leaving the message ending after the colon. The
            // three other missing-input factories keep the same split and the same
            // InputFileMissing tag, differing only in the description.
            return new FailureAdvice(
                FailureCategory.UserAction,
                string.Empty,
                "Die zu sendende Meldungsdatei wurde nicht gefunden.",
                "Bitte erzeugen Sie die Meldung in Ihrem Lohnverrechnungsprogramm erneut und starten Sie die " +
                    "Übermittlung noch einmal.",
                string.Empty,
                "InputFileMissing",
                "The configured or supplied input file does not exist.",
                "Request file not found: " + path);
        }

        /// <summary>The file or folder <c>print-files</c> was asked to print does not exist.</summary>
        public static FailureAdvice ForMissingPrintInput(string path)
        {
            // Covers a missing file and a missing folder alike, and the next step points at the
            // configured reply folder.
            return new FailureAdvice(
                FailureCategory.UserAction,
                string.Empty,
                "Die zu druckende Datei bzw. der Ordner wurde nicht gefunden.",
                "Bitte prüfen Sie, ob die Rückmeldungen noch im eingestellten Ordner liegen.",
                string.Empty,
                "InputFileMissing",
                "The print-files input path does not exist.",
                "The print-files input path was not found: " + path);
        }

        /// <summary>The folder <c>rebuild-print-ready</c> was asked to convert does not exist.</summary>
        public static FailureAdvice ForMissingRebuildInput(string path)
        {
            // The cause speaks of the folder that was given, matching a path handed to the command
            // rather than one taken from configuration.
            return new FailureAdvice(
                FailureCategory.UserAction,
                string.Empty,
                "Der angegebene Ordner mit den Rückmeldungen wurde nicht gefunden.",
                "Bitte prüfen Sie den Pfad und starten Sie den Vorgang erneut.",
                string.Empty,
                "InputFileMissing",
                "The rebuild-print-ready input path does not exist.",
                "The rebuild-print-ready input path was not found: " + path);
        }

        /// <summary>The folder <c>print-ready-overview</c> was asked to open does not exist.</summary>
        public static FailureAdvice ForMissingOverviewInput(string path)
        {
            // Same tag as the other missing-input cases, so the description and console text are
            // what tell an overview failure apart in the log.
            return new FailureAdvice(
                FailureCategory.UserAction,
                string.Empty,
                "Der Ordner mit den Rückmeldungen wurde nicht gefunden.",
                "Bitte prüfen Sie, ob der Ordner mit den Rückmeldungen erreichbar ist, und öffnen Sie die " +
                    "Übersicht erneut.",
                string.Empty,
                "InputFileMissing",
                "The print-ready-overview input path does not exist.",
                "The print-ready-overview input path was not found: " + path);
        }

        /// <summary>The overview window process could not be launched at all.</summary>
        public static FailureAdvice ForOverviewWindowNotStarted()
        {
            // NextStep is empty here; with the Support category NeedsSupportHint returns true.
            return new FailureAdvice(
                FailureCategory.Support,
                string.Empty,
                "Das Fenster mit den druckfertigen Dateien konnte nicht gestartet werden.",
                string.Empty,
                string.Empty,
                "OverviewLaunchError",
                "The print-ready overview window process could not be started.",
                "overview.status=failed");
        }

        /// <summary>
        /// A newer version is offered. Not an error: <see cref="FailureCategory.Pending"/>, with a plain
        /// sentence and the one thing to do.
        /// </summary>
        public static FailureAdvice ForUpdateAvailable(string installedVersion, string availableVersion)
        {
            // Pending is not an error category, so NeedsSupportHint is false. Null version strings
            // concatenate as empty text, leaving gaps in the sentence rather than throwing.
            return new FailureAdvice(
                FailureCategory.Pending,
                string.Empty,
                "Version " + availableVersion + " von BrataDex ist verfügbar; installiert ist Version " +
                    installedVersion + ".",
                "Bitte lassen Sie die neue Version mit „bratadex.exe update“ installieren, wenn gerade " +
                    "niemand Meldungen sendet oder abholt.",
                string.Empty,
                "UpdateAvailable",
                "A newer signed version is offered.",
                "update.status=available");
        }

        /// <summary>
        /// Why a refused check offered nothing. Every one of these leaves the installed version running.
        /// </summary>
        public static FailureAdvice ForUpdateRefusal(string reason, int httpStatus, string technicalDetail)
        {
            // All three locals are assigned on every branch, default included, as the language's
            // definite-assignment rule requires before the constructor call.
            FailureCategory category;
            string cause;
            string nextStep;
            // Matching is exact and case-sensitive, so "Timeout" and a null reason both fall
            // through to default.
            switch (reason)
            {
                // This reason and not-found both point the operator at the UpdateManifestUrl
                // setting.
                case "source-not-allowed":
                    category = FailureCategory.Support;
                    cause = "Die eingestellte Adresse für Aktualisierungen ist ungültig.";
                    nextStep = "Bitte lassen Sie die Einstellung „UpdateManifestUrl“ prüfen.";
                    break;
                // These four transport reasons share one cause and the Retry category, so only the
                // log description and console line keep them apart.
                case "name-not-resolved":
                case "no-connection":
                case "timeout":
                case "transfer-failed":
                    category = FailureCategory.Retry;
                    cause = "Der Server für Aktualisierungen ist nicht erreichbar.";
                    nextStep = "Bitte prüfen Sie die Internetverbindung und versuchen Sie es später erneut.";
                    break;
                // Support rather than Retry, unlike the plain connection failures above: the proxy
                // refused the connection, and the next step asks for access to be opened in the
                // proxy.
                case "proxy-refused":
                    category = FailureCategory.Support;
                    cause = "Der Proxy-Server dieses Netzwerks hat die Verbindung zum Server für " +
                        "Aktualisierungen abgelehnt.";
                    nextStep = "Bitte lassen Sie den Zugriff auf den Server für Aktualisierungen im Proxy " +
                        "freigeben.";
                    break;
                // The HTTP status is embedded in the cause; with 503 the sentence ends "(HTTP
                // 503).", and a caller passing 0 gets "(HTTP 0).".
                case "http-status":
                    category = FailureCategory.Retry;
                    cause = "Der Server für Aktualisierungen hat die Anfrage nicht beantwortet (HTTP " +
                        httpStatus + ").";
                    nextStep = "Bitte versuchen Sie es später erneut.";
                    break;
                // The certificate and secure-channel reasons are Support, with checks on this PC
                // in the next step, whereas the TLS branch in ForException uses Retry.
                case "certificate-not-trusted":
                    category = FailureCategory.Support;
                    cause = "Das Zertifikat des Servers für Aktualisierungen wird auf diesem PC nicht als " +
                        "vertrauenswürdig erkannt.";
                    nextStep = "Bitte lassen Sie die Stammzertifikate und Windows-Updates dieses PCs prüfen.";
                    break;
                case "secure-channel-failed":
                    category = FailureCategory.Support;
                    cause = "Die gesicherte Verbindung zum Server für Aktualisierungen konnte nicht aufgebaut " +
                        "werden.";
                    nextStep = "Bitte lassen Sie TLS 1.2, den Proxy und die Windows-Updates dieses PCs prüfen.";
                    break;
                case "insecure-redirect":
                    category = FailureCategory.Support;
                    cause = "Der Server für Aktualisierungen hat auf eine ungesicherte Adresse umgeleitet.";
                    // No next step here, and none for not-authentic or default, so the operator
                    // sees the cause alone.
                    nextStep = string.Empty;
                    break;
                case "not-found":
                    category = FailureCategory.Support;
                    cause = "Am eingestellten Ort liegt keine Aktualisierung.";
                    nextStep = "Bitte lassen Sie die Einstellung „UpdateManifestUrl“ prüfen.";
                    break;
                case "access-denied":
                    category = FailureCategory.Support;
                    cause = "Auf den Ordner mit der Aktualisierung besteht kein Zugriff.";
                    nextStep = "Bitte lassen Sie die Berechtigungen für diesen Ordner prüfen.";
                    break;
                // not-authentic and file-mismatch both tell the operator the file was not used;
                // only file-mismatch is Retry, with a retry after a quarter hour.
                case "not-authentic":
                    category = FailureCategory.Support;
                    cause = "Die angebotene Aktualisierung trägt nicht die Signatur des Herstellers oder ist " +
                        "beschädigt. Sie wurde nicht verwendet.";
                    nextStep = string.Empty;
                    break;
                case "file-mismatch":
                    category = FailureCategory.Retry;
                    cause = "Die heruntergeladene Programmdatei passt nicht zur Beschreibung der neuen Version. " +
                        "Sie wurde nicht verwendet.";
                    nextStep = "Bitte versuchen Sie es in einer Viertelstunde erneut.";
                    break;
                // Support: the cause says the new version needs a newer .NET Framework, which the
                // operator cannot install from this program.
                case "runtime-too-old":
                    category = FailureCategory.Support;
                    cause = "Die neue Version braucht ein neueres .NET Framework, als auf diesem PC installiert ist.";
                    nextStep = "Bitte lassen Sie die Windows-Updates und das .NET Framework dieses PCs " +
                        "aktualisieren.";
                    break;
                // Retry because a file in use or an update already running can clear up, and the
                // next step asks to wait until nobody is sending or fetching.
                case "busy":
                    category = FailureCategory.Retry;
                    cause = "Die Programmdatei ist gerade in Verwendung oder es läuft bereits eine " +
                        "Aktualisierung.";
                    nextStep = "Bitte versuchen Sie es in einigen Minuten erneut, wenn gerade niemand sendet " +
                        "oder abholt.";
                    break;
                // Support: changing files in the program folder needs administrator rights, which
                // the next step asks for.
                case "folder-not-writable":
                    category = FailureCategory.Support;
                    cause = "Im Programmordner von BrataDex darf dieser Windows-Benutzer keine Dateien ändern.";
                    nextStep = "Bitte lassen Sie die Aktualisierung mit Administratorrechten ausführen.";
                    break;
                // The cause states that the previous version is back in place, which separates
                // this case from ForUpdateIncomplete, where no working program remained.
                case "does-not-start":
                    category = FailureCategory.Support;
                    cause = "Die neue Version ließ sich auf diesem PC nicht starten. Die bisherige Version ist " +
                        "wieder eingesetzt.";
                    nextStep = "Bitte lassen Sie prüfen, ob ein Virenschutz oder eine Anwendungssteuerung die " +
                        "neue Version blockiert.";
                    break;
                // Support makes NeedsSupportHint true for an unrecognized reason; the raw reason
                // still reaches the log description and console line.
                default:
                    category = FailureCategory.Support;
                    cause = "Die Aktualisierung konnte aus einem unbekannten Grund nicht geprüft werden.";
                    nextStep = string.Empty;
                    break;
            }

            // The reason goes unchanged into both log texts, so a null reason gives "Update
            // refused: ." and "Update refused (): " followed by the detail.
            return new FailureAdvice(
                category,
                string.Empty,
                cause,
                nextStep,
                string.Empty,
                "UpdateRefused",
                "Update refused: " + (reason ?? string.Empty) + ".",
                "Update refused (" + (reason ?? string.Empty) + "): " + (technicalDetail ?? string.Empty));
        }

        /// <summary>Replacing verified, but no working installation remained afterwards.</summary>
        public static FailureAdvice ForUpdateIncomplete(string previousFile, string programFileName)
        {
            // Both file names go into the next step, and the previous file also goes into the
            // console line, so the rename can be done by hand from what is shown.
            return new FailureAdvice(
                FailureCategory.Support,
                string.Empty,
                "Die neue Version konnte nicht fertig installiert werden, und die bisherige ließ sich nicht " +
                    "automatisch zurückstellen.",
                "Bitte benennen Sie die Datei „" + previousFile + "“ in „" + programFileName + "“ um oder " +
                    "verständigen Sie sofort die EDV-Betreuung.",
                string.Empty,
                "UpdateIncomplete",
                "Update incomplete: no program at the program path.",
                "update.status=incomplete previousFile=" + previousFile);
        }

        /// <summary>
        /// Some received replies could not be given their print-ready copy this time.
        /// Running the rebuild again is the expected next step.
        /// </summary>
        public static FailureAdvice ForPrintReadyRebuildFailure(int failedCount)
        {
            // Exactly 1 picks the singular sentence. Any other value, including 0 or a negative
            // count, uses the plural with the number inserted, so 3 gives "Für 3 Rückmeldungen …".
            string quantity = failedCount == 1
                ? "Für 1 Rückmeldung konnten die lesbaren Druckfassungen nicht vollständig gespeichert werden."
                : "Für " + failedCount + " Rückmeldungen konnten die lesbaren Druckfassungen nicht vollständig " +
                    "gespeichert werden.";

            // UserAction: the next step names open PDF files in the print-ready folder, which the
            // operator can close before running the rebuild again.
            return new FailureAdvice(
                FailureCategory.UserAction,
                string.Empty,
                quantity,
                "Bitte schließen Sie alle geöffneten PDF-Dateien aus dem Ordner „print-ready“ und starten Sie " +
                    "den Vorgang erneut.",
                string.Empty,
                "PrintReadyRebuildError",
                "At least one print-ready copy could not be written.",
                "rebuild.status=failed");
        }

        /// <summary>
        /// The printer refused or skipped the job.
        /// </summary>
        public static FailureAdvice ForPrintFailure(string printStatus)
        {
            // Checks run in order and return on the first match. How a status is compared is up to
            // PrintStatuses.Is, and any status matching none of the three reaches the fallback
            // below.
            if (PrintStatuses.Is(printStatus, "failed"))
            {
                return new FailureAdvice(
                    FailureCategory.UserAction,
                    string.Empty,
                    "Der Druckauftrag konnte nicht ausgeführt werden.",
                    "Bitte prüfen Sie, ob der Drucker eingeschaltet und verbunden ist, und starten Sie den " +
                        "Druck erneut.",
                    string.Empty,
                    "PrintError",
                    "Printing failed.",
                    "print.status=failed");
            }

            if (PrintStatuses.Is(printStatus, "skipped-non-interactive"))
            {
                // A run with no logged-on Windows user gets UserAction advice to repeat the print
                // at a logged-on workstation.
                return new FailureAdvice(
                    FailureCategory.UserAction,
                    string.Empty,
                    "Der Druck ist ohne angemeldeten Windows-Benutzer nicht möglich.",
                    "Bitte starten Sie den Druck an einem angemeldeten Arbeitsplatz erneut.",
                    string.Empty,
                    "PrintError",
                    "Printing skipped: no interactive session.",
                    "print.status=skipped-non-interactive");
            }

            if (PrintStatuses.Is(printStatus, "dry-run-failed"))
            {
                // A failed dry run is Support with no next step, unlike the two statuses above,
                // which the operator can fix.
                return new FailureAdvice(
                    FailureCategory.Support,
                    string.Empty,
                    "Die Druckvorschau konnte nicht vollständig erstellt werden.",
                    string.Empty,
                    string.Empty,
                    "PrintError",
                    "Dry-run normalization failed for at least one file.",
                    "print.status=dry-run-failed");
            }

            // Catches every other status. The raw value is echoed in the console line, and null or
            // empty shows as "(empty)" so the token never ends bare.
            return new FailureAdvice(
                FailureCategory.Support,
                string.Empty,
                "Es konnte keines der Dokumente gedruckt werden.",
                string.Empty,
                string.Empty,
                "PrintError",
                "Printing produced no output.",
                "print.status=" + (string.IsNullOrEmpty(printStatus) ? "(empty)" : printStatus));
        }

        /// <summary>
        /// An exception escaped the whole run. An HTTPS handshake failure (SSL/TLS secure channel) is a local
        /// TLS/environment problem and must not read as if the operator's credentials were at fault.
        /// </summary>
        public static FailureAdvice ForException(Exception exception)
        {
            // Checked before the general WebException case, because a TLS handshake failure is
            // also a WebException and would otherwise read as TORVOZA being unreachable.
            if (IsTlsSecureChannelFailure(exception))
            {
                // Retry, with the technical console text listing what to check and then the
                // exception message after "Technical detail:".
                return new FailureAdvice(
                    FailureCategory.Retry,
                    string.Empty,
                    "Die gesicherte Verbindung zu TORVOZA konnte nicht aufgebaut werden. Das ist kein Fehler Ihrer " +
                        "Zugangsdaten.",
                    "Bitte prüfen Sie Internetverbindung und Proxy sowie die Windows-Updates dieses PCs.",
                    string.Empty,
                    "TransportError",
                    "TLS/secure channel handshake failed.",
                    "HTTPS/TLS handshake with TORVOZA endpoint failed before authentication. " +
                        "This is not an API key error. Check TLS 1.2 support, " +
                        "Windows/Schannel updates, proxy/certificate interception, " +
                        "and system date/time. " +
                        "Technical detail: " + GetMessage(exception));
            }

            // Reached only by WebExceptions that are not TLS failures, so every other WebException
            // status, timeouts included, reads as the remote side being unreachable.
            if (exception is WebException)
            {
                return new FailureAdvice(
                    FailureCategory.Retry,
                    string.Empty,
                    "TORVOZA ist derzeit nicht erreichbar.",
                    "Bitte prüfen Sie Ihre Internetverbindung und versuchen Sie es in einigen Minuten erneut.",
                    string.Empty,
                    "TransportError",
                    "Transport failure.",
                    GetMessage(exception));
            }

            // Derived types such as FileNotFoundException and DirectoryNotFoundException also
            // match, so any of them is reported as an output-folder write failure.
            if (exception is System.IO.IOException || exception is UnauthorizedAccessException)
            {
                return new FailureAdvice(
                    FailureCategory.Support,
                    string.Empty,
                    "Auf den Ausgabeordner konnte nicht geschrieben werden.",
                    "Bitte lassen Sie den eingestellten Ausgabeordner prüfen.",
                    string.Empty,
                    "StorageError",
                    "File system access failure.",
                    GetMessage(exception));
            }

            // Any InvalidOperationException, derived types included, is read as a setup problem;
            // its message goes only to the console line.
            if (exception is InvalidOperationException)
            {
                return new FailureAdvice(
                    FailureCategory.UserAction,
                    string.Empty,
                    "Die Einrichtung von BrataDex ist unvollständig oder fehlerhaft.",
                    "Bitte prüfen Sie die hinterlegten TORVOZA-Zugangsdaten und die Konfiguration.",
                    string.Empty,
                    "ConfigurationError",
                    "Configuration failure.",
                    GetMessage(exception));
            }

            // Fallback for all other exceptions and for a null exception, which passes every test
            // above and leaves an empty console message.
            return new FailureAdvice(
                FailureCategory.Support,
                string.Empty,
                "Die Ursache konnte nicht eindeutig bestimmt werden.",
                string.Empty,
                string.Empty,
                "UnhandledError",
                "Unhandled failure.",
                GetMessage(exception));
        }

        public static FailureAdvice Generic()
        {
            // Same cause and log tag as the exception fallback, but with its own log description
            // and an empty console message.
            return new FailureAdvice(
                FailureCategory.Support,
                string.Empty,
                "Die Ursache konnte nicht eindeutig bestimmt werden.",
                string.Empty,
                string.Empty,
                "UnhandledError",
                "Unclassified failure.",
                string.Empty);
        }

        private static string GetMessage(Exception exception)
        {
            // Null-tolerant so that ForException accepts null; only the outer message is taken,
            // never inner ones.
            return exception == null ? string.Empty : exception.Message;
        }

        private static bool IsTlsSecureChannelFailure(Exception exception)
        {
            // A direct WebException with either status is decided without reading any message;
            // TrustFailure is the status for a server certificate that failed validation.
            WebException webException = exception as WebException;
            if (webException != null
                && (webException.Status == WebExceptionStatus.SecureChannelFailure
                    || webException.Status == WebExceptionStatus.TrustFailure))
            {
                return true;
            }

            // Otherwise each exception in the InnerException chain, from the outer one inward, is
            // searched for secure-channel wording. A match anywhere returns true, so even an
            // IOException wrapping such a message gets the TLS advice.
            for (Exception current = exception; current != null; current = current.InnerException)
            {
                string text = current.Message;
                // Ordinal, case-insensitive search; the three German variants spell the same
                // phrase with "ü", "ue" and plain "u", so any of these spellings matches.
                if (!string.IsNullOrEmpty(text)
                    && (text.IndexOf("SSL/TLS", StringComparison.OrdinalIgnoreCase) >= 0
                        || text.IndexOf("secure channel", StringComparison.OrdinalIgnoreCase) >= 0
                        || text.IndexOf("geschützten SSL/TLS-Kanal", StringComparison.OrdinalIgnoreCase) >= 0
                        || text.IndexOf("geschuetzten SSL/TLS-Kanal", StringComparison.OrdinalIgnoreCase) >= 0
                        || text.IndexOf("geschutzten SSL/TLS-Kanal", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    return true;
                }
            }

            // A null exception arrives here directly, since the cast yields null and the loop
            // never starts.
            return false;
        }
    }
}

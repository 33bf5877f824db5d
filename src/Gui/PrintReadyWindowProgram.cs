/*
 * Runs the print-ready-window entry: it reads an OverviewHandoff file named on the command line,
 * deletes it, and then either prints a describe dump of the catalog to stdout or opens the
 * overview form. The form is shown only in an interactive, unsuppressed session, and only while
 * this process holds the window lock for the handoff's reply folder. Otherwise the handoff is
 * parked and the window that is already open is signalled. Every return of Run yields
 * ExitCodes.Success, so failures show only in the log, on stdout in describe mode, or in a message
 * box.
 */
using System;
using System.IO;
using System.Windows.Forms;
using BrataDex.Branding;
using BrataDex.Logging;
using BrataDex.Notifications;
using BrataDex.Status;

namespace BrataDex.Gui
{
    internal static class PrintReadyWindowProgram
    {
        public const string EntryName = "print-ready-window";

        public static int Run(string[] args)
        {
            string handoffFile = null;
            bool describeOnly = false;
            string searchText = null;
            int index;
            // Parsing starts after args[0]. --describe may appear anywhere, --search takes the
            // next argument, and the first other argument names the handoff file. Example:
            // "--search Mayer h.xml" gives searchText Mayer and the handoff h.xml.
            for (index = 1; index < args.Length; index++)
            {
                if (string.Equals(args[index], "--describe", StringComparison.OrdinalIgnoreCase))
                {
                    describeOnly = true;
                }
                else if (string.Equals(args[index], "--search", StringComparison.OrdinalIgnoreCase) && index + 1 < args.Length)
                {
                    searchText = args[++index];
                }
                else if (handoffFile == null)
                {
                    handoffFile = args[index];
                }
            }

            // A missing or nonexistent handoff is not an error; in describe mode the dump reports
            // it as missing.
            if (string.IsNullOrEmpty(handoffFile) || !File.Exists(handoffFile))
            {
                if (describeOnly)
                {
                    Console.WriteLine("handoffFile=missing");
                }

                return ExitCodes.Success;
            }

            OverviewHandoff handoff;

            try
            {
                // An unreadable handoff is deleted as well, so a broken file is not left behind.
                handoff = OverviewHandoff.Read(handoffFile);
            }
            catch (Exception)
            {
                TryDelete(handoffFile);
                return ExitCodes.Success;
            }

            // The handoff is deleted before describe or the window runs, so each handoff file is
            // read once by this entry.
            TryDelete(handoffFile);

            if (describeOnly)
            {
                try
                {
                    Describe(handoff, searchText);
                }
                catch (Exception describeFailure)
                {
                    // A describe failure is printed as an overview.error line instead of ending
                    // the process.
                    Console.WriteLine("overview.error=" + describeFailure.Message);
                }

                return ExitCodes.Success;
            }

            // Describe mode skips these checks; only the window needs an interactive, unsuppressed
            // session.
            if (!Notifications.DialogSuppression.IsInteractiveSession() || Notifications.DialogSuppression.IsSuppressedByEnvironment())
            {
                return ExitCodes.Success;
            }

            ShowWindow(handoff);
            return ExitCodes.Success;
        }

        private static void ShowWindow(OverviewHandoff handoff)
        {
            Logger logger = BuildLogger(handoff.LogPath);
            IDisposable windowLock = null;

            try
            {
                // Held until the window closes. A second launch for the same reply folder signals the window that is
                // already open instead of opening another one.
                windowLock = OverviewWindowLock.TryHold(handoff.ReplyFolder);

                if (windowLock == null)
                {
                    // Parked first, as the launcher does, so the open window gets this handoff's highlights and mode.
                    OverviewWindowLock.LeavePendingHandoff(handoff);
                    OverviewWindowLock.SignalOpenWindow(handoff.ReplyFolder);
                    Log(logger, "event=print-ready-overview-window reason=already-open folder=" + handoff.ReplyFolder + ".");
                    return;
                }

                // Both calls run before the form is created; SetCompatibleTextRenderingDefault
                // throws once a window exists.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                using (PrintReadyOverviewForm form = new PrintReadyOverviewForm(handoff, logger))
                {
                    // Application.Run blocks until the form closes, which keeps the lock held for
                    // the window's whole lifetime.
                    Application.Run(form);
                }
            }
            catch (Exception exception)
            {
                try
                {
                    if (logger != null)
                    {
                        logger.Error("event=print-ready-overview-window-failed message=" + exception.Message + ".", exception);
                    }
                }
                catch (Exception)
                {
                    // Logging must stay best effort.
                }

                try
                {
                    // Shown only when the window failed, after the attempt to log it.
                    MessageBox.Show(
                        "Die Übersicht der druckfertigen Dateien konnte nicht angezeigt werden." + Environment.NewLine
                        + "Die Rückmeldungen und ihre Druckfassungen sind unverändert." + Environment.NewLine + Environment.NewLine
                        + "Bitte wenden Sie sich an Ihre EDV-Betreuung.",
                        "BrataDex – Druckfertige Dateien",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
                catch (Exception)
                {
                    // No interactive desktop to show a message on.
                }
            }
            finally
            {
                // The lock is released after the window closes or fails; when another window held
                // it, there is nothing to release.
                if (windowLock != null)
                {
                    windowLock.Dispose();
                }
            }
        }

        private static void Describe(OverviewHandoff handoff, string searchText)
        {
            // The catalog is built for the reply folder, with this handoff's highlighted files
            // passed in through NewBuilder.
            PrintReadyCatalog catalog = NewBuilder(handoff).Build(handoff.ReplyFolder);

            if (searchText != null)
            {
                // Search lines are printed ahead of the catalog lines.
                DescribeSearch(catalog, searchText);
            }

            Console.WriteLine("overview.replyFolder=" + catalog.ReplyFolder);
            Console.WriteLine("overview.printReadyFolder=" + catalog.PrintReadyFolder);
            Console.WriteLine("overview.printReadyFolderExists=" + (catalog.PrintReadyFolderExists ? "true" : "false"));

            int index;

            for (index = 0; index < catalog.PrintReadySubfolders.Count; index++)
            {
                Console.WriteLine("overview.printReadySubfolder=" + catalog.PrintReadySubfolders[index]);
            }

            Console.WriteLine("overview.mode=" + handoff.Mode);
            Console.WriteLine("overview.highlightCount=" + handoff.HighlightFiles.Count.ToString());
            Console.WriteLine("overview.fileCount=" + catalog.Entries.Count.ToString());
            Console.WriteLine("overview.journalReadable=" + Flag(catalog.JournalReadable));
            Console.WriteLine("overview.journalSkippedLines=" + catalog.JournalSkippedLines.ToString());
            Console.WriteLine("overview.windowIcon=" + Loaded(BrandAssets.LoadWindowIcon()));
            Console.WriteLine("overview.headerLogo=" + Loaded(BrandAssets.LoadMark()));
            Console.WriteLine("overview.groupCount=" + catalog.Groups.Count.ToString());

            for (index = 0; index < catalog.Groups.Count; index++)
            {
                CatalogGroup group = catalog.Groups[index];

                // The label is Base64 of its UTF-8 bytes, so separators or line breaks in it
                // cannot break the pipe-separated line.
                Console.WriteLine(
                    "overview.group=" + PrintReadyCatalog.GroupToken(group.Kind)
                    + "|key=" + group.Key
                    + "|files=" + group.Entries.Count.ToString()
                    + "|open=" + group.OpenCount.ToString()
                    + "|labelB64=" + ToBase64(group.Label));

                int row;

                for (row = 0; row < group.Entries.Count; row++)
                {
                    CatalogEntry entry = group.Entries[row];

                    // The source is reduced to its file name; an empty source gives an empty
                    // field.
                    Console.WriteLine(
                        "overview.file=" + entry.FileName
                        + "|group=" + PrintReadyCatalog.GroupToken(entry.Group)
                        + "|key=" + entry.Key
                        + "|kind=" + entry.KindToken
                        + "|source=" + (string.IsNullOrEmpty(entry.SourcePath) ? string.Empty : Path.GetFileName(entry.SourcePath))
                        + "|reason=" + entry.ReviewReason
                        + "|recent=" + Flag(entry.IsRecent)
                        + "|export=" + Flag(entry.CanExport)
                        + "|print=" + Flag(entry.CanPrint)
                        + "|mark=" + Flag(entry.CanMark)
                        + "|open=" + Flag(entry.IsOpen)
                        + "|done=" + Flag(entry.IsDone)
                        + "|changed=" + Flag(entry.ChangedSinceDone)
                        + "|exported=" + Flag(entry.IsExported));
                }
            }

        }

        // The catalog the window is drawn from; the highlighted files of the handoff are trusted as complete.
        private static PrintReadyCatalogBuilder NewBuilder(OverviewHandoff handoff)
        {
            PrintReadyCatalogBuilder builder = new PrintReadyCatalogBuilder();
            builder.TrustAsComplete(handoff.HighlightFiles);
            return builder;
        }

        private static void DescribeSearch(PrintReadyCatalog catalog, string searchText)
        {
            // The two null arguments leave the search without further input; the hits are sorted
            // with CompareHits before printing.
            System.Collections.Generic.List<SearchHit> hits = new DocumentSearch().Search(catalog, searchText, null, null);
            hits.Sort(DocumentSearch.CompareHits);

            Console.WriteLine("overview.search.count=" + hits.Count.ToString());

            int index;

            for (index = 0; index < hits.Count; index++)
            {
                Console.WriteLine(
                    "overview.search.hit=" + hits[index].Entry.FileName
                    + "|group=" + PrintReadyCatalog.GroupToken(hits[index].Entry.Group)
                    + "|kindB64=" + ToBase64(PrintReadyCatalog.KindLabel(hits[index].Entry))
                    + "|excerptB64=" + ToBase64(hits[index].Excerpt));
            }
        }

        private static string Flag(bool value)
        {
            return value ? "true" : "false";
        }

        /// <summary>
        /// A loaded asset is disposed at once; only whether it loads matters to the dump.
        /// </summary>
        private static string Loaded(IDisposable asset)
        {
            if (asset == null)
            {
                return "missing";
            }

            asset.Dispose();
            return "loaded";
        }

        /// <summary>
        /// Returns null when no log path is given or the Logger constructor throws, so a broken log
        /// path never stops the window.
        /// </summary>
        internal static Logger BuildLogger(string logPath)
        {
            if (string.IsNullOrEmpty(logPath))
            {
                return null;
            }

            try
            {
                return new Logger(logPath);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void Log(Logger logger, string message)
        {
            try
            {
                if (logger != null)
                {
                    logger.Info(message);
                }
            }
            catch (Exception)
            {
                // Logging must stay best effort.
            }
        }

        /// <summary>
        /// A null value is encoded as the empty string.
        /// </summary>
        private static string ToBase64(string value)
        {
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
                // Best effort.
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using BrataDex.Gui;
using BrataDex.Logging;
using BrataDex.Notifications;
using BrataDex.Rendering;

namespace BrataDex.Commands
{
    // Bridge between the receive-all pipeline and the GUI overview
    // window. The pipeline uses this to (a) decide whether a
    // just-downloaded batch should open the overview in "auto" mode
    // and (b) spawn the GUI as a detached process so receive-all itself
    // does not block on a user decision.
    internal static class PrintReadyOverviewLauncher
    {
        public const string AfterReceiveSettingKey = "ShowPrintReadyAfterReceive";
        const int ClassificationPrefixLength = 4096;

        // Inspect the just-downloaded reply files and decide whether
        // they (collectively) warrant popping the overview window.
        // Only files whose classification has a readable layout
        // behind it qualify.
        public static OverviewHandoff HandoffAfterReceive(
            IList<string> receivedFilePaths,
            string logPath,
            string correlationId)
        {
            // A null list yields no handoff at all, exactly like a batch with no qualifying files.
            if (receivedFilePaths == null)
            {
                return null;
            }

            // Stays null until the first file with a readable layout, so callers take null to mean
            // "do not open the overview".
            OverviewHandoff handoff = null;
            for (int i = 0; i < receivedFilePaths.Count; i++)
            {
                string file = receivedFilePaths[i];
                ReplyContentKind kind;
                try
                {
                    // Only the first ClassificationPrefixLength bytes are read, so classification
                    // cost stays flat however large a reply is.
                    kind = ReceivedReplyClassifier.Classify(
                        Path.GetFileName(file),
                        PrintReadyRebuilder.ReadPrefix(file, ClassificationPrefixLength));
                }
                catch (Exception)
                {
                    // A file that cannot be read or classified is skipped so the rest of the batch
                    // can still qualify.
                    continue;
                }

                if (!ReceivedReplyClassifier.HasReadableLayout(kind))
                {
                    continue;
                }

                if (handoff == null)
                {
                    handoff = new OverviewHandoff();
                    // The first qualifying file fixes the folder; later files in any other folder
                    // are left out of the highlights.
                    handoff.ReplyFolder = Path.GetDirectoryName(Path.GetFullPath(file));
                    handoff.LogPath = logPath ?? string.Empty;
                    handoff.CorrelationId = correlationId ?? string.Empty;
                    // Receive-all always hands over in "auto" mode; button mode reaches Launch
                    // only from other callers.
                    handoff.Mode = "auto";
                }

                // One folder per receive batch is the design intent;
                // refuse to mix files from multiple folders into one
                // handoff in case the pipeline ever asks us to.
                if (string.Equals(
                        Path.GetDirectoryName(Path.GetFullPath(file)),
                        handoff.ReplyFolder,
                        StringComparison.OrdinalIgnoreCase))
                {
                    // Highlight paths are stored in full form so the GUI can match them without
                    // caring about the working directory.
                    handoff.HighlightFiles.Add(Path.GetFullPath(file));
                }
            }

            return handoff;
        }

        // Spawn the GUI process and return a short status string the
        // pipeline can log. Never throws. If the session is not
        // interactive or dialogs are suppressed, we log and return
        // without spawning.
        public static string Launch(OverviewHandoff handoff, Logger logger)
        {
            string handoffTempPath = null;
            try
            {
                if (DialogSuppression.IsSuppressedByEnvironment()
                    || !DialogSuppression.IsInteractiveSession())
                {
                    // The reason token is worked out again here, so when both conditions hold the
                    // log says "not-interactive".
                    Log(
                        logger,
                        "event=print-ready-overview-not-shown reason="
                            + (DialogSuppression.IsInteractiveSession() ? "suppressed" : "not-interactive")
                            + " folder=" + handoff.ReplyFolder + ".");
                    return "suppressed";
                }

                // Only button mode brings its window to the front, so
                // only then is foreground authority handed on.
                if (handoff.IsButtonMode)
                {
                    WindowAttention.LetNextWindowTakeForeground();
                }

                // The handoff is left in place before signalling, so a window that is already open
                // can pick it up when signalled.
                OverviewWindowLock.LeavePendingHandoff(handoff);
                // An open window for this folder took the handoff, so no second process is
                // started.
                if (OverviewWindowLock.SignalOpenWindow(handoff.ReplyFolder))
                {
                    Log(
                        logger,
                        "event=print-ready-overview-launch status=opened reason=already-open folder="
                            + handoff.ReplyFolder + ".");
                    return "opened";
                }

                // No window answered, so the pending entry is cleared and the handoff travels in a
                // temp file to the new process.
                OverviewWindowLock.DropPendingHandoff(handoff.ReplyFolder);
                handoffTempPath = handoff.WriteToTempFile();

                string exePath = DetachedProcessLauncher.ResolveOwnExecutablePath();
                // An empty executable path counts as a failed spawn rather than throwing.
                bool spawned = !string.IsNullOrEmpty(exePath)
                    && DetachedProcessLauncher.TryLaunchDetached(
                        exePath,
                        "print-ready-window \"" + handoffTempPath + "\"");
                if (!spawned)
                {
                    // Nobody will consume the temp file, so it is removed here; on success the
                    // spawned process owns it.
                    TryDelete(handoffTempPath);
                    Log(
                        logger,
                        "event=print-ready-overview-launch status=failed reason=spawn-failed folder="
                            + handoff.ReplyFolder + ".");
                    return "failed";
                }

                Log(
                    logger,
                    "event=print-ready-overview-launch status=opened reason=started mode="
                        + handoff.Mode + " folder=" + handoff.ReplyFolder + ".");
                return "opened";
            }
            catch (Exception error)
            {
                // handoffTempPath is still null if the failure came before the temp file was
                // written.
                TryDelete(handoffTempPath);
                Log(
                    logger,
                    "event=print-ready-overview-launch status=failed reason=exception message="
                        + error.Message + ".");
                return "failed";
            }
        }

        static void Log(Logger logger, string message)
        {
            // Logging must never make Launch throw.
            try
            {
                if (logger != null)
                {
                    logger.Info(message);
                }
            }
            catch (Exception)
            {
            }
        }

        static void TryDelete(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}

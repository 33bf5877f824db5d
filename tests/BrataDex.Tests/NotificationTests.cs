/*
 * Tests the error notification handed to the show-error window: it must survive a write and
 * read-back through a temporary file, the window lock must allow one holder per kind, and the
 * delete offer must back up the input before removing it. Each test gets its own temporary folder
 * from the constructor, and Dispose removes that folder. RejectedSend builds every notification in
 * the way the notifier fills it.
 */
using System;
using System.IO;
using System.Reflection;
using BrataDex.Notifications;
using BrataDex.Status;
using Xunit;

namespace BrataDex.Tests
{
    /// <summary>Job 17: the notification handed to the show-error child, its window slot and the delete offer.</summary>
    public class NotificationTests : IDisposable
    {
        private readonly string folder;

        public NotificationTests()
        {
            // A GUID in the folder name keeps separate test instances and parallel runs from
            // sharing or deleting each other's files.
            folder = Path.Combine(Path.GetTempPath(), "bratadex-notification-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // The delete is recursive, because the delete-offer test leaves an out/sent-files
            // subfolder behind.
            Directory.Delete(folder, true);
        }

        // A rejected send with a delete offer, filled the way UserNotifier fills it.
        private ErrorNotification RejectedSend(string inputPath, string archivedPath)
        {
            // The detail holds a CRLF between its two lines, which the round-trip test later
            // checks is kept exactly.
            OperatorReport report = OperatorReport.ForStatus(OperationKind.Send, "403", "Feld 12: Sozialversicherungsnummer ungültig.\r\nZeile 4: Beitragsgruppe fehlt.");
            ErrorNotification notification = OperatorMessageComposer.Build(report, Path.Combine(folder, "lauf.log"), "c0ffee", inputPath, archivedPath);
            notification.InputFilePath = inputPath;
            notification.ArchiveDirectory = Path.Combine(folder, "out");
            // A null archived path is stored as an empty string, and that empty string is the case
            // where the run made no backup.
            notification.ArchivedFilePath = archivedPath ?? string.Empty;
            notification.OfferDeleteInput = true;
            return notification;
        }

        [Fact]
        public void AWrittenNotificationReadsBackFieldForField()
        {
            // The space and the non-ASCII letter in the input path go through the field-for-field
            // comparison below.
            ErrorNotification written = RejectedSend(Path.Combine(folder, "meldung ä.xml"), null);
            string file = written.WriteToTempFile();

            ErrorNotification read;

            try
            {
                read = ErrorNotification.Read(file);
            }
            finally
            {
                // The temporary file is deleted in the finally block, so it is cleaned up even
                // when Read throws.
                File.Delete(file);
            }

            Assert.Equal("failure", read.Kind);
            Assert.Contains("\n", read.Message);
            Assert.Contains("\n", read.DeleteHint);
            // The detail must keep its CRLF unchanged, not just some line break.
            Assert.Contains("ungültig.\r\nZeile 4", read.Detail);
            Assert.Equal(NotificationWindowKind.Failure, ErrorDialogProgram.WindowKindFor(read.Kind));

            // Reflection compares every public property, so a property added later is covered
            // without changing this test.
            foreach (PropertyInfo property in typeof(ErrorNotification).GetProperties())
            {
                Assert.Equal(property.GetValue(written), property.GetValue(read));
            }
        }

        [Fact]
        public void TheWindowLockRefusesASecondHolderOfTheSameKind()
        {
            IDisposable first = NotificationWindowLock.TryHold(NotificationWindowKind.Failure);
            Assert.NotNull(first);

            try
            {
                // While the first handle is held, a second request for the same kind returns null
                // instead of a second handle.
                Assert.Null(NotificationWindowLock.TryHold(NotificationWindowKind.Failure));
                Assert.True(NotificationWindowLock.IsOpen(NotificationWindowKind.Failure));
            }
            finally
            {
                // Releasing the handle in finally frees the slot even when an assertion fails, so
                // later tests are not blocked.
                first.Dispose();
            }

            Assert.False(NotificationWindowLock.IsOpen(NotificationWindowKind.Failure));
        }

        [Fact]
        public void TheDeleteOfferArchivesBeforeItDeletesAndKeepsAnExistingBackup()
        {
            // No backup from the run: the button copies the file into sent-files first.
            string input = Path.Combine(folder, "meldung.xml");
            File.WriteAllText(input, "KOPF;Meldung\r\n");

            // The archived path is empty, so the backup goes into sent-files under the archive
            // directory that RejectedSend sets.
            string backup = ErrorDialogProgram.DeleteInput(RejectedSend(input, null), null);

            Assert.False(File.Exists(input));
            Assert.Equal(Path.Combine(folder, "out", "sent-files"), Path.GetDirectoryName(backup));
            Assert.Equal("KOPF;Meldung\r\n", File.ReadAllText(backup));

            // The run's backup still exists: only the input goes, and no second copy is made.
            File.WriteAllText(input, "KOPF;Meldung\r\n");

            // When an existing backup is passed in, its path comes back unchanged.
            Assert.Equal(backup, ErrorDialogProgram.DeleteInput(RejectedSend(input, backup), null));
            Assert.False(File.Exists(input));
            // The directory still holds a single file, which shows that no second copy was made.
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(backup)));
        }
    }
}

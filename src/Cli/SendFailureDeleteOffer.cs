namespace BrataDex.Cli
{
    /// <summary>
    /// Holds the input file, archive directory and archived-copy path that a send records in
    /// CommandContext.SendFailureDeleteOffer; a null archived path is stored as empty.
    /// </summary>
    internal sealed class SendFailureDeleteOffer
    {
        public SendFailureDeleteOffer(string inputFilePath, string archiveDirectory, string archivedFilePath)
        {
            InputFilePath = inputFilePath;
            ArchiveDirectory = archiveDirectory;
            ArchivedFilePath = archivedFilePath ?? string.Empty;
        }

        public string InputFilePath { get; private set; }

        public string ArchiveDirectory { get; private set; }

        public string ArchivedFilePath { get; private set; }
    }
}

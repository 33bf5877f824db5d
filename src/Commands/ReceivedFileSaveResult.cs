using System.Collections.Generic;

namespace BrataDex.Commands
{
    /// <summary>
    /// Where ReceivedFileStorage put one reply, with its MD5 outcome; OriginalFileName is empty
    /// unless the stored name differs from the name TORVOZA sent.
    /// </summary>
    internal sealed class ReceivedFileSaveResult
    {
        public ReceivedFileSaveResult(string savedFilePath, string md5State, string originalFileName, bool storedOutsideOutputFolder, IList<string> printReadyPaths)
        {
            SavedFilePath = savedFilePath ?? string.Empty;
            Md5State = md5State ?? string.Empty;
            OriginalFileName = originalFileName ?? string.Empty;
            StoredOutsideOutputFolder = storedOutsideOutputFolder;
            PrintReadyPaths = printReadyPaths ?? new List<string>();
        }

        public string SavedFilePath { get; private set; }

        /// <summary>One of <see cref="Md5VerificationStates"/>.</summary>
        public string Md5State { get; private set; }
        public string OriginalFileName { get; private set; }
        public bool StoredOutsideOutputFolder { get; private set; }
        public IList<string> PrintReadyPaths { get; private set; }
        public bool HasIntegrityWarning { get { return Md5VerificationStates.IsIntegrityWarning(Md5State); } }
    }
}

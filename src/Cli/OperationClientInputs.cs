/*
 * Per-command values handed to CommandContext.BuildOperationClient; a null or empty path lets the
 * settings store supply OutputPath or InputFilePath.
 */
using BrataDex.Commands;
using BrataDex.Logging;
using BrataDex.Security;
using BrataDex.Soap;
using BrataDex.Status;

namespace BrataDex.Cli
{
    internal sealed class OperationClientInputs
    {
        public string CommandName;
        public bool IntegrationLoggingEnabled;
        public string OutputPath;
        public string InputFilePath;
        public bool DebugSaveRequestCopy;
    }
}

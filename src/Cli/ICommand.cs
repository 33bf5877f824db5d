/*
 * Bind takes and validates a command's options; Execute then runs it and returns the process exit
 * code.
 */
using BrataDex.Status;

namespace BrataDex.Cli
{
    internal interface ICommand
    {
        string Name { get; }

        OperationKind Operation { get; }

        string[] UsageLines { get; }

        void Bind(RawArguments args);

        int Execute(CommandContext context);
    }
}

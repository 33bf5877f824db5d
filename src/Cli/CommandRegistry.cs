/*
 * Builds the fixed set of CLI commands once at construction. It keeps them in registration order
 * for usage output and in a case-insensitive map keyed by each command's Name for lookup. Resolve
 * returns null for an empty or unknown name, leaving the caller to report it. PrintUsage writes
 * every command's usage lines in registration order, then one line for the version request.
 */
using System;
using System.Collections.Generic;
using BrataDex.Cli.Commands;

namespace BrataDex.Cli
{
    internal sealed class CommandRegistry
    {
        /// <summary>
        /// Registration order is the order commands appear in the usage text.
        /// </summary>
        private readonly List<ICommand> ordered;
        /// <summary>
        /// Case-insensitive, so "LIST" and "list" resolve to the same command.
        /// </summary>
        private readonly Dictionary<string, ICommand> byName;

        public CommandRegistry()
        {
            ordered = new List<ICommand>();
            byName = new Dictionary<string, ICommand>(StringComparer.OrdinalIgnoreCase);

            Register(new SendCliCommand());
            Register(new SendWithConfirmationCliCommand());
            Register(new PrintFilesCliCommand());
            Register(new RebuildPrintReadyCliCommand());
            Register(new PrintReadyOverviewCliCommand());
            Register(new ListCliCommand());
            Register(new ReceiveCliCommand());
            Register(new ReceiveAllCliCommand());
            Register(new SetCredentialsCommand());
            Register(new ApiKeyStatusCommand());
            Register(new SetApiKeySlotCommand());
            Register(new RotateApiKeyCommand());
            Register(new UpdateCliCommand());
        }

        public ICommand Resolve(string commandName)
        {
            if (string.IsNullOrEmpty(commandName))
            {
                return null;
            }

            ICommand command;
            if (!byName.TryGetValue(commandName, out command))
            {
                return null;
            }

            return command;
        }

        public void PrintUsage()
        {
            Console.WriteLine("Usage:");
            for (int i = 0; i < ordered.Count; i++)
            {
                // A command returning null usage lines is skipped rather than failing.
                string[] lines = ordered[i].UsageLines;
                if (lines != null)
                {
                    for (int j = 0; j < lines.Length; j++)
                    {
                        Console.WriteLine(lines[j]);
                    }
                }
            }

            // Version is not a registered command, so its usage line is written here separately.
            Console.WriteLine("  bratadex.exe version  (prints version= and build=)");
        }

        private void Register(ICommand command)
        {
            ordered.Add(command);
            // The indexer replaces any earlier command of the same name in the lookup, while the
            // ordered list keeps both.
            byName[command.Name] = command;
        }
    }
}

/*
 * Switches the active API key slot to Secondary and reports the outcome as key=value lines. When
 * Secondary is already active, nothing is saved; otherwise the slot is saved through the context's
 * credentials. Both paths print activeSlot=Secondary and exit with success, and only the rotation
 * line tells them apart.
 */
using System;
using BrataDex.Commands;
using BrataDex.Security;
using BrataDex.Status;

namespace BrataDex.Cli.Commands
{
    internal sealed class RotateApiKeyCommand : ICommand
    {
        public string Name { get { return "rotate-api-key"; } }

        public OperationKind Operation { get { return OperationKind.Maintenance; } }

        public string[] UsageLines
        {
            get
            {
                return new string[]
                {
                    "  bratadex.exe rotate-api-key [--log-path <file>]  (switches active slot to Secondary)",
                };
            }
        }

        /// <summary>
        /// Takes nothing itself, so any argument still present reaches this check.
        /// </summary>
        public void Bind(RawArguments args)
        {
            args.EnsureFullyConsumed(Name, null);
        }

        public int Execute(CommandContext context)
        {
            if (context.ApiKeys.ActiveSlot == ApiKeySlot.Secondary)
            {
                context.Logger.Info("rotate-api-key command was executed. active slot was already Secondary.");
                Console.WriteLine("activeSlot=Secondary");
                Console.WriteLine("rotation=already-secondary");
                return ExitCodes.Success;
            }

            // Reached for every slot other than Secondary.
            context.Credentials.SaveApiKeyActiveSlot(ApiKeySlot.Secondary);

            context.Logger.Info("rotate-api-key command was executed. active slot switched to Secondary.");
            Console.WriteLine("activeSlot=Secondary");
            Console.WriteLine("rotation=primary-to-secondary");
            return ExitCodes.Success;
        }
    }
}

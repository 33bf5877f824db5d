/*
 * Sets the active API key slot to the one named in the positional argument and prints it. Bind
 * parses the argument into the slot field and rejects anything TryParseSlot does not accept.
 * Execute saves that slot through the context's credentials without checking the current one, then
 * logs and prints it.
 */
using System;
using System.Security;
using BrataDex.Commands;
using BrataDex.Security;
using BrataDex.Status;

namespace BrataDex.Cli.Commands
{
    internal sealed class SetApiKeySlotCommand : ICommand
    {
        private ApiKeySlot slot;

        public string Name { get { return "set-api-key-slot"; } }

        public OperationKind Operation { get { return OperationKind.Maintenance; } }

        public string[] UsageLines
        {
            get
            {
                return new string[]
                {
                    "  bratadex.exe set-api-key-slot <primary|secondary> [--log-path <file>]",
                };
            }
        }

        public void Bind(RawArguments args)
        {
            if (!ApiKeyProvider.TryParseSlot(args.TakePositional(), out slot))
            {
                throw new ArgumentException("The set-api-key-slot command requires <primary|secondary> as positional argument.");
            }

            args.EnsureFullyConsumed(Name, null);
        }

        public int Execute(CommandContext context)
        {
            // Saved even when this slot is already active; rotate-api-key skips the save in that
            // case.
            context.Credentials.SaveApiKeyActiveSlot(slot);

            context.Logger.Info("set-api-key-slot command was executed. activeSlot=" + ApiKeyProvider.SlotToString(slot) + ".");
            Console.WriteLine("activeSlot=" + ApiKeyProvider.SlotToString(slot));
            return ExitCodes.Success;
        }
    }
}

/*
 * Prints the active API key slot, whether key fallback is enabled, and whether each of the two
 * slots holds a placeholder key. The output is key=value lines on the console, and the command
 * takes no arguments of its own.
 */
using System;
using BrataDex.Commands;
using BrataDex.Security;
using BrataDex.Status;

namespace BrataDex.Cli.Commands
{
    internal sealed class ApiKeyStatusCommand : ICommand
    {
        public string Name { get { return "api-key-status"; } }

        public OperationKind Operation { get { return OperationKind.Maintenance; } }

        public string[] UsageLines
        {
            get
            {
                return new string[] { "  bratadex.exe api-key-status [--log-path <file>]" };
            }
        }

        public void Bind(RawArguments args)
        {
            // With a null override, a stray positional produces the default message naming
            // api-key-status.
            args.EnsureFullyConsumed(Name, null);
        }

        public int Execute(CommandContext context)
        {
            // The first read of ApiKeys in a run may throw if the configured slot text does not
            // parse.
            ApiKeyProvider provider = context.ApiKeys;
            // The same key and default of true are used as when a client is built, so this
            // reflects what a client would use.
            bool fallback = context.Settings.GetBoolean("ApiKeyFallbackEnabled", true);

            Console.WriteLine("activeSlot=" + ApiKeyProvider.SlotToString(provider.ActiveSlot));
            Console.WriteLine("fallbackEnabled=" + (fallback ? "true" : "false"));
            Console.WriteLine("primaryIsPlaceholder=" + (provider.IsPlaceholder(ApiKeySlot.Primary) ? "true" : "false"));
            Console.WriteLine("secondaryIsPlaceholder=" + (provider.IsPlaceholder(ApiKeySlot.Secondary) ? "true" : "false"));

            context.Logger.Info("api-key-status command was executed.");
            return ExitCodes.Success;
        }
    }
}

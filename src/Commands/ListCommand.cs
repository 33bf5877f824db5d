using BrataDex.Logging;
using BrataDex.Soap;
using System;

namespace BrataDex.Commands
{
    /// <summary>
    /// Asks the service which replies are waiting and prints them as ruecksendung= lines, without
    /// fetching any of them.
    /// </summary>
    internal sealed class ListCommand
    {
        private readonly TorvozaClient client;
        private readonly Logger logger;

        public ListCommand(TorvozaClient client, Logger logger)
        {
            this.client = client;
            this.logger = logger;
        }

        public ServiceResult Execute()
        {
            // No state file is consulted: the list shows every reply the service holds, including
            // ones an earlier run already fetched.
            ServiceResult result = this.client.ListReplies();
            this.logger.Info("list completed with status " + result.Status + " apiKeySlot=" + result.ApiKeySlot + " fallbackAttempted=" + (result.ApiKeyFallbackAttempted ? "true" : "false") + ".");
            Console.WriteLine(result.ToConsoleString());
            return result;
        }
    }
}

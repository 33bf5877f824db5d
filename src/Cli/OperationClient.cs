/*
 * Pairs a built TorvozaClient with the settings it was built from, so a command can read values
 * like the transport mode or resolved paths alongside the client.
 */
using BrataDex.Soap;

namespace BrataDex.Cli
{
    internal sealed class OperationClient
    {
        private readonly TorvozaClient client;
        private readonly TorvozaClientSettings clientSettings;

        public OperationClient(TorvozaClient client, TorvozaClientSettings clientSettings)
        {
            this.client = client;
            this.clientSettings = clientSettings;
        }

        public TorvozaClient Client { get { return client; } }

        public TorvozaClientSettings Settings { get { return clientSettings; } }
    }
}

namespace BrataDex.Security
{
    /// <summary>The securityParameters block of one request envelope.</summary>
    internal sealed class SecurityParameters
    {
        /// <summary>
        /// Each null argument is stored as an empty string, so no property starts out null, and the
        /// private setters keep every value fixed after construction.
        /// </summary>
        public SecurityParameters(string apiKey, string created, string kundenpasswort, string nonce, string seriennummer)
        {
            ApiKey = apiKey ?? string.Empty;
            Created = created ?? string.Empty;
            Kundenpasswort = kundenpasswort ?? string.Empty;
            Nonce = nonce ?? string.Empty;
            Seriennummer = seriennummer ?? string.Empty;
        }

        public string ApiKey { get; private set; }

        public string Created { get; private set; }

        public string Kundenpasswort { get; private set; }

        public string Nonce { get; private set; }

        public string Seriennummer { get; private set; }
    }
}

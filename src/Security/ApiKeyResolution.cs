namespace BrataDex.Security
{
    /// <summary>The slot chosen for one attempt and its key (empty for a placeholder).</summary>
    internal sealed class ApiKeyResolution
    {
        public ApiKeyResolution(ApiKeySlot slot, string apiKey)
        {
            Slot = slot;
            ApiKey = apiKey ?? string.Empty;
        }

        public ApiKeySlot Slot { get; private set; }

        public string ApiKey { get; private set; }
    }
}

namespace BrataDex.Security
{
    /// <summary>
    /// Which API key a request is sent with (the dual-key concept).
    /// </summary>
    internal enum ApiKeySlot
    {
        /// <summary>The stored primary API key (<c>API_KEY</c>).</summary>
        Primary,

        /// <summary>The not-yet-live successor API key (<c>API_KEY2</c>).</summary>
        Secondary,
    }
}

using System;
using System.Reflection;

namespace BrataDex.Security
{
    /// <summary>
    /// Hands out the two compiled-in API keys by slot. The keys come from the build properties
    /// TorvozaApiKeyPrimary and TorvozaApiKeySecondary (assembly metadata), so no key stands in the
    /// source; a slot built without its property is a placeholder.
    /// </summary>
    internal sealed class ApiKeyProvider
    {
        private const string PrimaryMetadataKey = "TorvozaApiKeyPrimary";
        private const string SecondaryMetadataKey = "TorvozaApiKeySecondary";

        private readonly ApiKeySlot activeSlot;

        public ApiKeyProvider(ApiKeySlot activeSlot)
        {
            this.activeSlot = activeSlot;
        }

        public ApiKeySlot ActiveSlot
        {
            get { return activeSlot; }
        }

        public static string SlotToString(ApiKeySlot slot)
        {
            return slot == ApiKeySlot.Secondary ? "Secondary" : "Primary";
        }

        /// <summary>
        /// Only the two slot names count, in any letter case; numbers and other words are refused
        /// so a typo cannot switch keys.
        /// </summary>
        public static bool TryParseSlot(string text, out ApiKeySlot slot)
        {
            slot = ApiKeySlot.Primary;
            string value = text == null ? string.Empty : text.Trim();
            if (string.Equals(value, "primary", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(value, "secondary", StringComparison.OrdinalIgnoreCase))
            {
                slot = ApiKeySlot.Secondary;
                return true;
            }

            return false;
        }

        public bool IsPlaceholder(ApiKeySlot slot)
        {
            return string.IsNullOrWhiteSpace(KeyOf(slot));
        }

        public ApiKeyResolution GetActive()
        {
            return new ApiKeyResolution(activeSlot, IsPlaceholder(activeSlot) ? string.Empty : KeyOf(activeSlot));
        }

        /// <summary>
        /// The other slot; its key is empty when that slot is a placeholder, which tells the caller
        /// not to retry.
        /// </summary>
        public ApiKeyResolution GetFallback(ApiKeySlot failedSlot)
        {
            ApiKeySlot other = failedSlot == ApiKeySlot.Primary ? ApiKeySlot.Secondary : ApiKeySlot.Primary;
            return new ApiKeyResolution(other, IsPlaceholder(other) ? string.Empty : KeyOf(other));
        }

        private static string KeyOf(ApiKeySlot slot)
        {
            string wanted = slot == ApiKeySlot.Secondary ? SecondaryMetadataKey : PrimaryMetadataKey;
            object[] attributes = typeof(ApiKeyProvider).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false);
            for (int i = 0; i < attributes.Length; i++)
            {
                AssemblyMetadataAttribute metadata = (AssemblyMetadataAttribute)attributes[i];
                if (string.Equals(metadata.Key, wanted, StringComparison.Ordinal))
                {
                    return metadata.Value ?? string.Empty;
                }
            }

            return string.Empty;
        }
    }
}

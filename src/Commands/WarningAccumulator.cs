/*
 * Joins warning messages with " | ", ignoring a null or empty new message. For example,
 * Append("a", "b") gives "a | b", Append(null, "b") gives "b", and Append("a", "") gives "a".
 */
namespace BrataDex.Commands
{
    internal static class WarningAccumulator
    {
        public static string Append(string existing, string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return existing;
            }

            if (!string.IsNullOrEmpty(existing))
            {
                return existing + " | " + message;
            }

            return message;
        }
    }
}

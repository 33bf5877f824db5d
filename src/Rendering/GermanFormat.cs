namespace BrataDex.Rendering
{
    /// <summary>
    /// German display forms for the readable documents. Culture-independent on purpose: the same input gives
    /// the same PDF bytes on every machine, which the "unchanged" check of the print-ready copies relies on.
    /// </summary>
    internal static class GermanFormat
    {
        /// <summary>True for null, blank or only zeros (e.g. "00000000"): a field that was not filled in.</summary>
        public static bool IsEmptyOrZero(string value)
        {
            string trimmed = (value ?? string.Empty).Trim();
            return trimmed.Length == 0 || trimmed.TrimStart('0').Length == 0;
        }

        /// <summary>"&lt;name&gt; (&lt;code&gt;)"; the code alone when the name is unknown, the name alone when
        /// there is no code.</summary>
        public static string WithCode(string name, string code)
        {
            string trimmedName = (name ?? string.Empty).Trim();
            string trimmedCode = (code ?? string.Empty).Trim();
            if (trimmedName.Length == 0)
            {
                return trimmedCode;
            }

            if (trimmedCode.Length == 0)
            {
                return trimmedName;
            }

            return trimmedName + " (" + trimmedCode + ")";
        }

        /// <summary>yyyyMMdd (fixed-width) or yyyy-MM-dd (XML, an ISO date-time keeps only its date) as
        /// dd.MM.yyyy; empty for a blank or all-zero field; anything unreadable is shown as it came.</summary>
        public static string Date(string value)
        {
            string trimmed = (value ?? string.Empty).Trim();
            if (IsEmptyOrZero(trimmed))
            {
                return string.Empty;
            }

            if (trimmed.Length == 8 && IsDigits(trimmed))
            {
                return trimmed.Substring(6, 2) + "." + trimmed.Substring(4, 2) + "." + trimmed.Substring(0, 4);
            }

            if (trimmed.Length >= 10 && trimmed[4] == '-' && trimmed[7] == '-' && IsDigits(trimmed.Substring(0, 4) + trimmed.Substring(5, 2) + trimmed.Substring(8, 2))
                && (trimmed.Length == 10 || trimmed[10] == 'T' || trimmed[10] == ' '))
            {
                string date = trimmed.Substring(8, 2) + "." + trimmed.Substring(5, 2) + "." + trimmed.Substring(0, 4);
                if (trimmed.Length >= 16 && trimmed[13] == ':')
                {
                    return date + " " + trimmed.Substring(11, 5);
                }

                return date;
            }

            return trimmed;
        }

        /// <summary>hhmmss as hh:mm:ss; anything else as it came.</summary>
        public static string Time(string value)
        {
            string trimmed = (value ?? string.Empty).Trim();
            if (trimmed.Length == 6 && IsDigits(trimmed))
            {
                return trimmed.Substring(0, 2) + ":" + trimmed.Substring(2, 2) + ":" + trimmed.Substring(4, 2);
            }

            return trimmed;
        }

        private static bool IsDigits(string value)
        {
            for (int index = 0; index < value.Length; index++)
            {
                if (value[index] < '0' || value[index] > '9')
                {
                    return false;
                }
            }

            return true;
        }
    }
}

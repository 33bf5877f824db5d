using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace BrataDex.Status
{
    /// <summary>
    /// Records an enum value that has no wording yet. The caller has already chosen a fallback, so
    /// this only leaves a trace, once per site and value, and never throws.
    /// </summary>
    internal static class VocabularyGap
    {
        private static readonly HashSet<string> Reported = new HashSet<string>(StringComparer.Ordinal);

        public static void Report(string site, object value)
        {
            try
            {
                string key = (site ?? string.Empty) + "|" + Convert.ToString(value);
                lock (Reported)
                {
                    if (!Reported.Add(key))
                    {
                        return;
                    }
                }

                Trace.TraceWarning("event=vocabulary-gap site=" + site + " value=" + Convert.ToString(value) + ".");
            }
            catch (Exception)
            {
                // A missing wording must never end a run.
            }
        }
    }
}

/*
 * Whole seconds elapsed since a UTC start, rounded down and clamped to zero when the start lies in
 * the future; for example, 12.9 seconds gives 12.
 */
using System;

namespace BrataDex.Commands
{
    internal static class WorkflowTiming
    {
        public static int GetElapsedSeconds(DateTime startedAtUtc)
        {
            double elapsed = (DateTime.UtcNow - startedAtUtc).TotalSeconds;
            if (elapsed <= 0d)
            {
                return 0;
            }

            return (int)Math.Floor(elapsed);
        }
    }
}

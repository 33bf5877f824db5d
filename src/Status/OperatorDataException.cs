using System;

namespace BrataDex.Status
{
    /// <summary>
    /// Input the operator can correct (a missing file, an empty folder): Program reports it with the
    /// advice it carries instead of the generic failure.
    /// </summary>
    internal sealed class OperatorDataException : Exception
    {
        public OperatorDataException(FailureAdvice advice, string message)
            : base(message)
        {
            Advice = advice;
        }

        public FailureAdvice Advice { get; private set; }
    }
}

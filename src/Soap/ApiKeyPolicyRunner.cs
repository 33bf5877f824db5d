/*
 * Wraps one service call in an API key policy. It runs the caller's delegate with the active key.
 * Only when fallback is enabled and the first result is a completed, non-successful response whose
 * status equals TorvozaStatusCodes.ApiKeyInvalid does it run the same delegate again with the
 * fallback key. Each attempt is held as an AttemptOutcome, so an exception from the first try is
 * logged and weighed before it is rethrown. The returned ServiceResult is stamped with the key
 * slot used and whether a fallback happened, and Execute then writes one status line to the log;
 * if the final attempt throws, no status line is written.
 */
using System;
using BrataDex.Logging;
using BrataDex.Security;

namespace BrataDex.Soap
{
    /// <summary>
    /// Runs one torvoZa operation with the active API key and, when enabled, repeats it once with the
    /// fallback key if the service refuses the first key with status 557.
    /// </summary>
    internal sealed class ApiKeyPolicyRunner
    {
        private readonly ApiKeyProvider apiKeyProvider;
        private readonly TorvozaClientSettings settings;
        private readonly Logger logger;

        public ApiKeyPolicyRunner(ApiKeyProvider apiKeyProvider, TorvozaClientSettings settings, Logger logger)
        {
            this.apiKeyProvider = apiKeyProvider;
            this.settings = settings;
            this.logger = logger;
        }

        /// <summary>
        /// Entry point for each operation. executeOperation may be invoked once or twice, so it
        /// must build its whole request, including any key-dependent security data, from the
        /// ApiKeyResolution it receives.
        /// </summary>
        public ServiceResult Execute(string operationName, Func<ApiKeyResolution, ServiceResult> executeOperation)
        {
            ServiceResult result = ExecuteWithFallback(operationName, executeOperation);
            LogTorvozaStatus(operationName, result);
            return result;
        }

        /// <summary>
        /// Logs the torvoZa status received from the service so that a failure is
        /// diagnosable from the log file instead of showing up only at the
        /// console. The result is accompanied by its specification description.
        /// </summary>
        private void LogTorvozaStatus(string operationName, ServiceResult result)
        {
            if (result == null)
            {
                return;
            }

            Status.TorvozaStatusInfo info = result.StatusInfo;
            // An empty status, an unknown slot and an absent message get placeholder tokens, so
            // every field keeps a value and the line stays readable as key=value pairs.
            logger.Info("event=torvoza-status operation=" + operationName + " status="
                        + (string.IsNullOrEmpty(result.Status) ? "(empty)" : result.Status)
                        + " category=" + Status.FailureCategories.ToToken(info.Category)
                        + " description=\"" + info.SpecDescription + "\""
                        + " apiKeySlot=" + (string.IsNullOrEmpty(result.ApiKeySlot) ? "(unknown)" : result.ApiKeySlot)
                        + " fallbackAttempted=" + (result.ApiKeyFallbackAttempted ? "true" : "false")
                        + (string.IsNullOrEmpty(result.Message) ? "" : " message=\"" + Flatten(result.Message) + "\"") + ".");
        }

        /// <summary>
        /// Keeps the message on one log line and inside its quoted field: CR and LF become spaces
        /// and double quotes become single quotes, then the ends are trimmed. For example, Fault
        /// followed by CR, LF and "x" becomes Fault  'x' with two spaces.
        /// </summary>
        private static string Flatten(string value)
        {
            return value.Replace('\r', ' ').Replace('\n', ' ').Replace('"', '\'').Trim();
        }

        /// <summary>
        /// The primary attempt always runs first, and each early return hands back its result or
        /// rethrows its exception. With fallback disabled, the behaviour is therefore exactly one
        /// attempt.
        /// </summary>
        private ServiceResult ExecuteWithFallback(string operationName, Func<ApiKeyResolution, ServiceResult> executeOperation)
        {
            ApiKeyResolution primaryResolution = apiKeyProvider.GetActive();
            AttemptOutcome primaryAttempt = TryExecute(operationName, primaryResolution, executeOperation, false);

            if (!settings.EnableApiKeyFallback)
            {
                return primaryAttempt.GetResultOrThrow();
            }

            if (!ShouldAttemptFallback(operationName, primaryAttempt))
            {
                return primaryAttempt.GetResultOrThrow();
            }

            // GetFallback receives the primary slot. A resolution that points at the same slot or
            // carries no key leaves nothing different to try, so the primary outcome stands.
            ApiKeyResolution fallbackResolution = apiKeyProvider.GetFallback(primaryResolution.Slot);
            if (fallbackResolution.Slot == primaryResolution.Slot || string.IsNullOrEmpty(fallbackResolution.ApiKey))
            {
                return primaryAttempt.GetResultOrThrow();
            }

            logger.Info("event=api-key-fallback operation=" + operationName
                        + " fromSlot=" + ApiKeyProvider.SlotToString(primaryResolution.Slot)
                        + " toSlot=" + ApiKeyProvider.SlotToString(fallbackResolution.Slot)
                        + " trigger=" + primaryAttempt.BuildTrigger());

            // The second attempt's outcome replaces the first entirely. If it throws, that
            // exception propagates and the primary result is discarded.
            AttemptOutcome fallbackAttempt = TryExecute(operationName, fallbackResolution, executeOperation, true);
            ServiceResult result = fallbackAttempt.GetResultOrThrow();
            result.ApiKeyFallbackAttempted = true;
            return result;
        }

        /// <summary>
        /// Fallback is chosen only for a completed, non-successful response whose status matches
        /// ApiKeyInvalid by ordinal comparison. Exceptions and missing results never trigger it,
        /// and each skipped case except success is logged with its reason.
        /// </summary>
        private bool ShouldAttemptFallback(string operationName, AttemptOutcome primaryAttempt)
        {
            if (primaryAttempt == null)
            {
                return false;
            }

            if (primaryAttempt.Exception != null)
            {
                logger.Info("event=api-key-fallback-skipped operation=" + operationName
                            + " reason=exception trigger=" + primaryAttempt.BuildTrigger() + ".");
                return false;
            }

            if (primaryAttempt.Result == null)
            {
                logger.Info("event=api-key-fallback-skipped operation=" + operationName
                            + " reason=empty-result.");
                return false;
            }

            if (primaryAttempt.Result.IsSuccess)
            {
                return false;
            }

            if (string.Equals(primaryAttempt.Result.Status, Status.TorvozaStatusCodes.ApiKeyInvalid, StringComparison.Ordinal))
            {
                return true;
            }

            logger.Info("event=api-key-fallback-skipped operation=" + operationName
                        + " reason=non-api-key-status status=" + (string.IsNullOrEmpty(primaryAttempt.Result.Status)
                                                                     ? "unknown"
                                                                     : primaryAttempt.Result.Status) + ".");
            return false;
        }

        /// <summary>
        /// Turns a call into an AttemptOutcome instead of letting it throw, so the policy can
        /// decide on fallback first. A null result is recorded as an InvalidOperationException, so
        /// a stored Result is never null. The slot and the fallback flag are written onto the
        /// result here, overriding whatever the delegate set.
        /// </summary>
        private AttemptOutcome TryExecute(string operationName, ApiKeyResolution keyResolution, Func<ApiKeyResolution, ServiceResult> executeOperation, bool isFallbackAttempt)
        {
            try
            {
                ServiceResult result = executeOperation(keyResolution);
                if (result == null)
                {
                    return AttemptOutcome.FromException(new InvalidOperationException("Operation " + operationName + " returned no result."));
                }

                result.ApiKeySlot = ApiKeyProvider.SlotToString(keyResolution.Slot);
                result.ApiKeyFallbackAttempted = isFallbackAttempt;
                return AttemptOutcome.FromResult(result);
            }
            catch (Exception exception)
            {
                logger.Error("event=api-key-attempt-failed operation=" + operationName
                             + " slot=" + ApiKeyProvider.SlotToString(keyResolution.Slot)
                             + " fallbackAttempt=" + (isFallbackAttempt ? "true" : "false") + ".", exception);
                return AttemptOutcome.FromException(exception);
            }
        }

        /// <summary>
        /// Holds exactly one of Result or Exception, because the private constructor allows
        /// creation only through the two factory methods.
        /// </summary>
        private sealed class AttemptOutcome
        {
            private AttemptOutcome()
            {
            }

            public ServiceResult Result { get; private set; }

            public Exception Exception { get; private set; }

            public bool IsSuccess
            {
                get
                {
                    if (Exception != null)
                    {
                        return false;
                    }

                    return Result != null && Result.IsSuccess;
                }
            }

            public static AttemptOutcome FromResult(ServiceResult result)
            {
                return new AttemptOutcome { Result = result };
            }

            public static AttemptOutcome FromException(Exception exception)
            {
                return new AttemptOutcome { Exception = exception };
            }

            /// <summary>
            /// Rethrows the stored exception object itself, so callers of Execute see the original
            /// exception type.
            /// </summary>
            public ServiceResult GetResultOrThrow()
            {
                if (Exception != null)
                {
                    throw Exception;
                }

                return Result;
            }

            /// <summary>
            /// Builds a short token for log lines, for example exception-WebException,
            /// empty-result, status- followed by the status, or status-unknown when the status is
            /// empty.
            /// </summary>
            public string BuildTrigger()
            {
                if (Exception != null)
                {
                    return "exception-" + Exception.GetType().Name;
                }

                if (Result == null)
                {
                    return "empty-result";
                }

                return "status-" + (string.IsNullOrEmpty(Result.Status) ? "unknown" : Result.Status);
            }
        }
    }
}

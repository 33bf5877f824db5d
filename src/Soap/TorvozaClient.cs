/*
 * Builds the SOAP requests for the three torvoZa operations and either sends them over HTTP or
 * hands them to local capture. Each public method passes a delegate to ApiKeyPolicyRunner, which
 * may call it once with the active key and again with the fallback key, so the envelope and
 * security parameters are rebuilt from the key given to each call. ExecuteRequest then checks the
 * configuration, logs the envelope and optionally saves a debug copy. It then either writes the
 * request locally or POSTs it and reads the reply, including HTTP error replies. Failures before
 * the body is sent leave as exceptions, while failures in reading or parsing the reply become
 * outcome-unknown results.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using BrataDex.Logging;
using BrataDex.Security;
using BrataDex.Status;

namespace BrataDex.Soap
{
    /// <summary>
    /// Sends send, list and receive SOAP calls to the torvoZa endpoint, or writes them locally in
    /// capture mode, with the key policy deciding which API key is used.
    /// </summary>
    internal sealed class TorvozaClient
    {
        /// <summary>
        /// Response previews in error logs decode at most this many bytes and are then shortened to
        /// PreviewCharCount characters.
        /// </summary>
        private const int PreviewByteCount = 512;
        private const int PreviewCharCount = 160;
        private readonly TorvozaClientSettings settings;
        private readonly SecurityParametersBuilder securityParametersBuilder;
        private readonly ApiKeyProvider apiKeyProvider;
        private readonly Logger logger;
        private readonly ApiKeyPolicyRunner apiKeyPolicy;
        private readonly LocalCaptureWriter localCapture;
        private readonly DebugRequestCaptureWriter debugCapture;

        public TorvozaClient(TorvozaClientSettings settings, SecurityParametersBuilder securityParametersBuilder, ApiKeyProvider apiKeyProvider, Logger logger)
        {
            this.settings = settings;
            this.securityParametersBuilder = securityParametersBuilder;
            this.apiKeyProvider = apiKeyProvider;
            this.logger = logger;
            this.apiKeyPolicy = new ApiKeyPolicyRunner(apiKeyProvider, settings, logger);
            this.localCapture = new LocalCaptureWriter(settings, logger);
            this.debugCapture = new DebugRequestCaptureWriter(settings, logger);
        }

        public ServiceResult SendMessage(OperationRequest request)
        {
            // Runs inside the key policy, so a fallback attempt rebuilds the envelope, a fresh
            // boundary and the MTOM body with the fallback key.
            return apiKeyPolicy.Execute("send", delegate(ApiKeyResolution keyResolution)
            {
                SecurityParameters securityParameters = BuildSecurityParameters(keyResolution.ApiKey);
                string documentPartId = "payload";
                string logEnvelope = SoapBuilder.BuildSendEnvelope(securityParameters, request.FileName, documentPartId);

                // A new boundary is made for each attempt; the same value must appear both in the
                // payload built below and in the Content-Type header.
                string boundary = "uuid:" + Guid.NewGuid().ToString("N");
                string startCid = "rootpart";
                byte[] mtom = SoapBuilder.BuildMtomPayload(logEnvelope, request, boundary, startCid);
                // start must name the root part's Content-ID in angle brackets, and boundary must
                // equal the one used in the body; start-info gives the root part's own media type.
                string contentType = "multipart/related; type=\"application/xop+xml\"; start=\"<" + startCid + ">\"; boundary=\"" + boundary + "\"; start-info=\"text/xml\"";
                // The file name doubles as the label for debug capture file names.
                return ExecuteRequest("send", mtom, contentType, logEnvelope, request.FileName, keyResolution.Slot);
            });
        }

        public ServiceResult ListReplies()
        {
            return apiKeyPolicy.Execute("list", delegate(ApiKeyResolution keyResolution)
            {
                string logEnvelope = SoapBuilder.BuildListEnvelope(BuildSecurityParameters(keyResolution.ApiKey));
                // list sends a plain SOAP envelope encoded as UTF-8, matching the charset declared
                // in the header. It has no artifact label, and debug capture never applies to it.
                return ExecuteRequest("list", Encoding.UTF8.GetBytes(logEnvelope), "text/xml; charset=utf-8", logEnvelope, null, keyResolution.Slot);
            });
        }

        public ServiceResult ReceiveReply(string protocolNumber)
        {
            return apiKeyPolicy.Execute("receive", delegate(ApiKeyResolution keyResolution)
            {
                string logEnvelope = SoapBuilder.BuildReceiveEnvelope(BuildSecurityParameters(keyResolution.ApiKey), protocolNumber);
                // The protocol number is passed as the artifact label.
                return ExecuteRequest("receive", Encoding.UTF8.GetBytes(logEnvelope), "text/xml; charset=utf-8", logEnvelope, protocolNumber, keyResolution.Slot);
            });
        }

        /// <summary>
        /// Runs one attempt end to end. Exceptions from the configuration checks or from writing
        /// the request escape to ApiKeyPolicyRunner, which records them without falling back. Once
        /// the body has been sent, failures come back as results.
        /// </summary>
        private ServiceResult ExecuteRequest(string operationName, byte[] payload, string contentType, string logEnvelope, string artifactLabel, ApiKeySlot keySlot)
        {
            // Checked on every attempt, after the delegate has already built the envelope but
            // before anything is logged or sent.
            EnsureConfigured();

            logger.Soap("request", settings.Endpoint, logEnvelope, settings.IntegrationLoggingEnabled);
            // The context is null unless debug copies are on and this is a send.
            DebugRequestCaptureContext debugRequestCapture = debugCapture.SaveRequestStream(operationName, artifactLabel, payload, contentType);

            // Local capture sends nothing: the headers snapshot is marked synthetic and
            // LocalCaptureWriter produces the result.
            if (settings.IsLocalCaptureMode)
            {
                debugCapture.SaveRequestHeaders(debugRequestCapture, settings.Endpoint, contentType, payload == null ? 0 : payload.Length, true);
                return localCapture.Capture(operationName, payload, contentType, logEnvelope, artifactLabel, keySlot);
            }

            TlsConfigurator.EnsureConfigured(logger);
            // This is a process-wide setting; without it, a POST can wait for an HTTP 100 Continue
            // reply before sending its body.
            ServicePointManager.Expect100Continue = false;

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(settings.Endpoint);
            request.Method = "POST";
            request.ProtocolVersion = HttpVersion.Version11;
            // The settings hold seconds and HttpWebRequest takes milliseconds, so 30 seconds
            // becomes 30000 for both the overall and the read/write timeout.
            request.Timeout = settings.TimeoutSeconds * 1000;
            request.ReadWriteTimeout = settings.TimeoutSeconds * 1000;
            request.ContentType = contentType;
            request.Accept = "text/xml, multipart/related";
            request.Headers.Add("SOAPAction", "\"\"");
            // Uses the URI as parsed by WebRequest when it is available, so the snapshot shows the
            // normalized address.
            debugCapture.SaveRequestHeaders(debugRequestCapture, request.RequestUri == null ? settings.Endpoint : request.RequestUri.AbsoluteUri, request.ContentType, payload == null ? 0 : payload.Length, false);

            // Not inside the response try block: a failure while connecting or writing throws out
            // of this method.
            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(payload, 0, payload.Length);
            }

            byte[] responseBody;
            string responseContentType;
            // Starts at 0, meaning no status line. ReadResponseBody writes the status through its
            // out parameter before reading the body, so a failure during the body read still
            // leaves the real status here for the reason lookup.
            int httpStatus = 0;
            try
            {
                responseBody = ReadResponseBody(request, out responseContentType, out httpStatus);
            }
            catch (Exception exception)
            {
                if (IsFatal(exception))
                {
                    throw;
                }

                // The request may already have reached the service when this leg fails:
                // the outcome is unknown and nothing may be retried or fallen back.
                TryAbort(request);
                // httpStatus and the NoAnswer default go to SoapParser.ReasonFor, which yields the
                // reason that is logged and returned.
                OutcomeUnknownReason reason = SoapParser.ReasonFor(httpStatus, OutcomeUnknownReason.NoAnswer);
                logger.Error("event=response-not-received operation=" + operationName
                    + " endpoint=" + settings.Endpoint
                    + " httpStatus=" + FormatHttpStatus(httpStatus)
                    + " outcome=unknown reason=" + TorvozaStatusCatalog.UnknownOutcomeToken(reason) + ".", exception);
                return BuildOutcomeUnknownResult(reason, httpStatus, exception, keySlot);
            }

            RawSoapResponse rawResponse;
            try
            {
                // Parsing failures are handled like a lost answer, but with UnreadableAnswer as
                // the default reason and a preview of the raw bytes in the log.
                rawResponse = ParseResponseBody(responseBody, responseContentType);
            }
            catch (Exception exception)
            {
                if (IsFatal(exception))
                {
                    throw;
                }

                OutcomeUnknownReason reason = SoapParser.ReasonFor(httpStatus, OutcomeUnknownReason.UnreadableAnswer);
                logger.Error("event=response-not-readable operation=" + operationName
                    + " endpoint=" + settings.Endpoint
                    + " httpStatus=" + FormatHttpStatus(httpStatus)
                    + " bytes=" + (responseBody == null ? 0 : responseBody.Length)
                    + " contentType=" + (string.IsNullOrEmpty(responseContentType) ? "(empty)" : responseContentType)
                    + " outcome=unknown reason=" + TorvozaStatusCatalog.UnknownOutcomeToken(reason)
                    + " bodyPreview=" + BuildBodyPreview(responseBody, responseContentType), exception);
                return BuildOutcomeUnknownResult(reason, httpStatus, exception, keySlot);
            }

            // ParseResponseBody has no access to the status, so the status is attached here before
            // the result is parsed.
            rawResponse.HttpStatus = httpStatus;

            // A recorded parse error is logged but does not stop processing: the raw response
            // still goes to ParseServiceResult below.
            if (!string.IsNullOrEmpty(rawResponse.ParseError))
            {
                logger.Error("event=response-not-readable operation=" + operationName
                    + " endpoint=" + settings.Endpoint
                    + " httpStatus=" + FormatHttpStatus(httpStatus)
                    + " bytes=" + (responseBody == null ? 0 : responseBody.Length)
                    + " contentType=" + (string.IsNullOrEmpty(responseContentType) ? "(empty)" : responseContentType)
                    + " outcome=unknown reason=" + TorvozaStatusCatalog.UnknownOutcomeToken(SoapParser.ReasonFor(httpStatus, OutcomeUnknownReason.UnreadableAnswer))
                    + " detail=" + rawResponse.ParseError
                    + " bodyPreview=" + BuildBodyPreview(responseBody, responseContentType), null);
            }

            logger.Soap("response", settings.Endpoint, rawResponse.EnvelopeXml, settings.IntegrationLoggingEnabled);
            ServiceResult serviceResult = SoapParser.ParseServiceResult(rawResponse);
            // The slot is tagged here so the status log shows which key was used;
            // ApiKeyPolicyRunner writes the same value again.
            serviceResult.ApiKeySlot = ApiKeyProvider.SlotToString(keySlot);
            return serviceResult;
        }

        /// <summary>
        /// Builds the outcome-unknown result for a leg whose outcome can no longer be established
        /// once it has failed. The reason travels as a field instead of being folded into
        /// Status / Message, so a status that lost its meaning is never re-read as a rejection.
        /// </summary>
        private static ServiceResult BuildOutcomeUnknownResult(OutcomeUnknownReason reason, int httpStatus, Exception exception, ApiKeySlot keySlot)
        {
            return new ServiceResult
            {
                OutcomeUnknown = reason,
                HttpStatus = httpStatus,
                Message = exception == null ? string.Empty : exception.Message,
                ApiKeySlot = ApiKeyProvider.SlotToString(keySlot)
            };
        }

        /// <summary>
        /// 0 is the value kept when no HTTP status was read, and it is logged as (none).
        /// </summary>
        private static string FormatHttpStatus(int httpStatus)
        {
            return httpStatus == 0 ? "(none)" : httpStatus.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Example: a 2000-byte body is cut to its first 512 bytes and decoded with the response
        /// charset or UTF-8, then SoapParser shortens it to 160 characters. In UTF-8, a multi-byte
        /// character split at byte 512 decodes as a replacement character.
        /// </summary>
        private static string BuildBodyPreview(byte[] data, string contentType)
        {
            if (data == null || data.Length == 0)
            {
                return "(empty)";
            }

            int count = data.Length < PreviewByteCount ? data.Length : PreviewByteCount;
            byte[] preview = new byte[count];
            Buffer.BlockCopy(data, 0, preview, 0, count);
            return SoapParser.BuildResponsePreview(ContentTypeHeader.DecodeText(preview, ContentTypeHeader.GetParameter(contentType, "charset")), PreviewCharCount);
        }

        /// <summary>
        /// These are rethrown rather than turned into an outcome-unknown result.
        /// </summary>
        private static bool IsFatal(Exception exception)
        {
            return exception is OutOfMemoryException || exception is AccessViolationException || exception is ThreadAbortException;
        }

        /// <summary>
        /// Releases the pending request after a failed read. An exception from Abort is ignored
        /// because the result is already decided.
        /// </summary>
        private static void TryAbort(HttpWebRequest request)
        {
            try
            {
                request.Abort();
            }
            catch (Exception)
            {
                // best effort only
            }
        }

        /// <summary>
        /// HttpWebRequest throws WebException for 4xx and 5xx replies. When that exception carries
        /// a response, the response is read like a normal one, so a SOAP fault in an error reply
        /// still reaches the parser with its status. A WebException without a response, such as a
        /// timeout or connection failure, is rethrown to the caller.
        /// </summary>
        private byte[] ReadResponseBody(HttpWebRequest request, out string contentType, out int httpStatus)
        {
            httpStatus = 0;

            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    contentType = response.ContentType;
                    httpStatus = (int)response.StatusCode;
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        return ReadAllBytes(responseStream);
                    }
                }
            }
            catch (WebException exception)
            {
                if (exception.Response == null)
                {
                    throw;
                }

                using (WebResponse response = exception.Response)
                {
                    // A response that is not an HttpWebResponse keeps httpStatus at 0.
                    HttpWebResponse httpResponse = response as HttpWebResponse;
                    contentType = response.ContentType;
                    if (httpResponse != null)
                    {
                        httpStatus = (int)httpResponse.StatusCode;
                    }

                    using (Stream responseStream = response.GetResponseStream())
                    {
                        return ReadAllBytes(responseStream);
                    }
                }
            }
        }

        /// <summary>
        /// A null stream is treated as an empty body.
        /// </summary>
        private static byte[] ReadAllBytes(Stream responseStream)
        {
            if (responseStream == null)
            {
                return new byte[0];
            }

            using (MemoryStream buffer = new MemoryStream())
            {
                responseStream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// An empty body yields a RawSoapResponse with nothing filled in. A multipart/related reply
        /// is split by MultipartResponseReader, and anything else is decoded whole as the envelope.
        /// For example, text/xml; charset=ISO-8859-1 is decoded as Latin-1, and a missing charset
        /// as UTF-8.
        /// </summary>
        private static RawSoapResponse ParseResponseBody(byte[] data, string contentType)
        {
            RawSoapResponse response = new RawSoapResponse();

            if (data == null || data.Length == 0)
            {
                return response;
            }

            // This is a substring match, so multipart/related anywhere in the header selects the
            // multipart path.
            if (!string.IsNullOrEmpty(contentType) && contentType.IndexOf("multipart/related", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                MultipartResponseReader.TryPopulate(response, data, contentType);
                return response;
            }

            response.EnvelopeXml = ContentTypeHeader.DecodeText(data, ContentTypeHeader.GetParameter(contentType, "charset"));
            return response;
        }

        /// <summary>
        /// Combines the stored credentials with the key of the current attempt, so the primary and
        /// fallback attempts differ only in the key.
        /// </summary>
        private SecurityParameters BuildSecurityParameters(string apiKey)
        {
            return securityParametersBuilder.Create(
                settings.Seriennummer,
                settings.Kundenpasswort,
                apiKey);
        }

        /// <summary>
        /// The checks run in this order: supported transport mode, endpoint present unless in local
        /// capture, mode-specific endpoint rules, both credentials in every mode, and finally at
        /// least one non-placeholder key outside local capture.
        /// </summary>
        private void EnsureConfigured()
        {
            TransportModeValidator.EnsureTransportModeIsSupported(settings);

            if (!settings.IsLocalCaptureMode && string.IsNullOrEmpty(settings.Endpoint))
            {
                throw new InvalidOperationException("Missing TorvozaEndpoint configuration value.");
            }

            if (settings.IsTorvozaTestEndpointMode)
            {
                TransportModeValidator.EnsureTorvozaTestEndpointIsAllowed(settings);
            }
            else if (settings.IsTorvozaProductionMode)
            {
                TransportModeValidator.EnsureTorvozaProductionEndpointIsAllowed(settings);
            }

            // Credentials are required in local capture mode as well.
            if (string.IsNullOrEmpty(settings.Seriennummer))
            {
                throw new InvalidOperationException("Missing Seriennummer. Run set-credentials to store encrypted credentials for this Windows user.");
            }

            if (string.IsNullOrEmpty(settings.Kundenpasswort))
            {
                throw new InvalidOperationException("Missing Kundenpasswort. Run set-credentials to store encrypted credentials for this Windows user.");
            }

            // In local capture mode the placeholder check is pointless: the API key is never transmitted.
            if (!settings.IsLocalCaptureMode && apiKeyProvider.IsPlaceholder(ApiKeySlot.Primary) && apiKeyProvider.IsPlaceholder(ApiKeySlot.Secondary))
            {
                throw new InvalidOperationException("Embedded API keys are placeholders. Replace at least one key slot before using TorvozaTestEndpoint mode.");
            }
        }
    }
}
